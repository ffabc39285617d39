using System;
using System.Serialization;
using jQueryApi;

namespace ZendeNex
{
    /// <summary>
    /// A stored thing; secret ones go only to their own user.
    /// </summary>
    public sealed class SqlThingData
    {
        public string topic;
        public object thing;
        public bool secret;
    }

    public static class SqlThings
    {
        /// <summary>
        /// Finishes with the back end's SqlThingResult as Result.
        /// </summary>
        public static void RetrieveTopicsAw(Await awp, string topic, string userId)
        {
            Send(awp, "sql.topics.php", new Dictionary(
                 "password", BrowserUser.Password
                ,"topic", topic
                ,"userId", userId
            ));
        }

        public static void StoreThingAw(Await awp, SqlThingData td)
        {
            Send(awp, "sql.store.php", new Dictionary(
                 "password", BrowserUser.Password
                ,"userId", Snsb.MasterId
                ,"topic", td.topic
                ,"secret", td.secret
                ,"thing", Json.Stringify(td.thing)
            ));
        }

        private static void Send(Await awp, string name, Dictionary data)
        {
            jQuery.Ajax(new jQueryAjaxOptions {
                Url = Uri.Join(Project.Config.AppPath, name),
                Type = "POST",
                DataType = "jsonp",
                Data = data,
                Success = delegate(object reply, string textStatus, jQueryXmlHttpRequest request) {
                    SqlThingResult result = (SqlThingResult)reply;
                    if (result.result)
                        awp.Done(result);
                    else
                        awp.ThrowEx(new Exception(result.msg));
                },
                Error = delegate(jQueryXmlHttpRequest request, string textStatus, Exception error) {
                    awp.ThrowAjax("Ajax Load Error", name, request, textStatus, "SqlThings.Send");
                }
            });
        }

        /// <summary>
        /// The first thing of the result, or a new one when there is none.
        /// </summary>
        public static SqlThingData ResultWrapper(object result)
        {
            SqlThingResult r = (SqlThingResult)result;
            return r != null && r.content != null && r.content.Count > 0 ? r.content[0] : new SqlThingData();
        }

        /// <summary>
        /// The first thing rebuilt as type, or a new instance of type.
        /// </summary>
        public static object FromResult(object result, Type type)
        {
            return Rx.ReCast(ResultWrapper(result).thing, type);
        }
    }
}
