/*
 * Typed descriptions of an external SDK object and its responses. The classes are abstract or
 * field-only, and the method bodies do nothing or return defaults. Calls written against them take
 * their real behaviour from the object supplied at run time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ZendeNex
{
    public abstract class FbSdk
    {
        /// <summary>
        /// The attributes keep this member named exactly "Event" in the emitted script.
        /// </summary>
        [PreserveName]
        [PreserveCase]
        public FbEvent Event;

        /// <summary>
        /// Overload without the refresh argument.
        /// </summary>
        [AlternateSignature]
        public extern void getLoginStatus(Action<FbResponse> fn);

        public void getLoginStatus(Action<FbResponse> fn, bool refresh)
        {
        }

        [AlternateSignature]
        public extern void login(Action<FbResponse> fn);

        /// <summary>
        /// Scope is passed as a loose dictionary, not as FbScope.
        /// </summary>
        public void login(Action<FbResponse> fn, Dictionary scope)
        {
        }

        public FbAuthResponse getAuthResponse()
        {
            return default(FbAuthResponse);
        }

        public string getUserID()
        {
            return default(string);
        }

        public void api(string request, Action<FbDataResult> fn)
        {
        }
    }

    public abstract class FbResponse
    {
        public FbAuthResponse authResponse;
        public string post_id;
        public string status;
    }

    public sealed class FbAuthResponse
    {
        public string accessToken;

        public bool connected;

        public string email;

        public double expiresAt;

        public double expiresIn;
        /// <summary>
        /// The only field with an initial value: an empty string, not null.
        /// </summary>
        public string masterId = "";

        public string name;

        public string signedRequest;

        public string userID;
    }

    public abstract class FbErrorResult
    {
        public int code;

        public string message;

        public string type;
    }

    /// <summary>
    /// Boolean permission flags, one per named scope.
    /// </summary>
    public abstract class FbScope
    {
        public bool create_note;

        public bool installed;

        public bool photo_upload;

        public bool publish_actions;

        public bool publish_stream;

        public bool share_item;

        public bool status_update;

        public bool user_groups;

        public bool video_upload;
    }

    public abstract class FbEvent
    {
        public void subscribe(string name, Action<FbResponse> fn)
        {
        }
    }
}
