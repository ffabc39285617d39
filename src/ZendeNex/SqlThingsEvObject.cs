/*
 * Maps to a plain script Object that carries an await, a service reply, keys, a redo callback and
 * an item. Its constructor takes name-value pairs.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;

namespace ZendeNex {
    [IgnoreNamespace]
    [ScriptName("Object")]
    [ImportedAttribute]
    public sealed class SqlThingsEvObject {
        public Await awp;
        public SqlThingResult db;
        public Dictionary keys;
        public Action<Await> redo;
        public SqlThingData td;
        public SqlThingsEvObject(params object[] nameValuePairs) {
        }
    }
}
