/*
 * Keeps the user's clipboard in static fields. LoadAw waits for the session lock, fetches the
 * stored item for this topic and master id, and keeps the wrapper, the typed data and a dictionary
 * view of the same object. SaveAw writes them back as a secret topic. Erase swaps in an empty
 * clipboard, and WaitLoadedAw waits until Data is set.
 */
using System.Collections.Generic;
using System.Html;
namespace ZendeNex {
    public static class Cb {
        public const string Topic = "/Belrinia/User/Clipboard";

        public static SqlThingData WrapperInstance;
        public static SqlThingsClipboard Data;
        public static Dictionary<string, object> Dict;

        public static void Load() {
            LoadAw(Await.AsyncAw);
        }
        public static void LoadAw(Await awp) {
            new Await()
            .AddAw<Await>(BrowserUser.WaitSessionLockAw)
            .AddDl(delegate(Await aw) {
                // MasterId is read once the session is known.
                SqlThings.RetrieveTopicsAw(aw, Topic, Snsb.MasterId);
            })
            .AddDx(delegate(Await aw) {
                WrapperInstance = SqlThings.ResultWrapper(aw.Result);
                Data = (SqlThingsClipboard)SqlThings.FromResult(aw.Result,typeof(SqlThingsClipboard));
                // Dict and Data are one object, so keys written through Dict, such as "username",
                // are saved with the item.
                Dict = (Dictionary<string, object>)(object)Data;
                WrapperInstance.thing = Data;
                Dict["username"] = Project.Config.UserName;
            })
            .Commit(awp);
        }

        public static void Save() {
            SaveAw(Await.AsyncAw);
        }
        public static void SaveAw(Await awp) {
            // Needs a prior LoadAw, because WrapperInstance is null until then.
            WrapperInstance.topic = Topic;
            WrapperInstance.thing = Data;
            WrapperInstance.secret = true;
            new Await()

            .AddDl(delegate(Await aw) {
                SqlThings.StoreThingAw(aw, WrapperInstance);
            })

            .Commit(awp);

        }

        public static void Erase() {
            Data = new SqlThingsClipboard();
            Dict = (Dictionary<string, object>)(object)Data;
            WrapperInstance.thing = Data;
        }

        public static void WaitLoadedAw(Await awp) {
            // Waits until Data is non-null, passing 20000 as the limit to Snsb.WaitOn.
            Snsb.WaitOn(ic => awp.Done(ic), () => Data != null, 20000);
        }
    }
}
