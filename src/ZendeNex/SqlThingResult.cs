/*
 * Shape of a stored-data service reply: the returned items, login state flags, a message and a
 * result flag.
 */
using System.Collections.Generic;
using System.Html;

namespace ZendeNex {
    public abstract class SqlThingResult {
        public List<SqlThingData> content;
        public bool loginDifferentUser;
        public bool loginError;
        public bool loginUnknown;
        public string msg;
        public bool result;

        protected SqlThingResult() {
        }
    }
}
