/*
 * Shape of a Graph API reply: profile fields, nested owner and venue results, a data list that
 * GetScope reads permissions from, and an error field that GetDataAw checks to tell failure from
 * success.
 */
using System.Html;
using System.Collections.Generic;
namespace ZendeNex {
    public abstract class FbDataResult {
        public string id;
        public string name;

        public string first_name;
        public string last_name;
        public string link;
        public string username;
        public string gender;
        public string locale;


        public string description;
        public string email;
        public string privacy;

        public string street;
        public string home_phone;
        public string mobile_phone;

        public List<object> data;

        public FbDataResult owner;

        public int version;
        public string updated_time;
        public string icon;

        public FbDataResult venue;

        public string custom;
        public FbErrorResult error;
    }
}
