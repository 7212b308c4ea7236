/*
 * Fetches the user's info asynchronously as soon as a GetUser is built, then reports the outcome
 * to an optional IUserCallBack.
 */
using Newtonsoft.Json;
using System;
using IxlaNia.http;

namespace EvriNor.tools
{
    public interface IUserCallBack{
        void UserSuccess(String result);

        void UserFailure(String error);
    }

    public class GetUser :  ICallBack{
        private IUserCallBack callBack;

        public GetUser(IUserCallBack _callBack){
            callBack = _callBack;
            GGBHttp http = new GGBHttp("user_info", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, null, this);
            http.HostAsyncRequest();
        }

        public void Failure(string key, string error)
        {
            callBack?.UserFailure(error);
        }

        public  void Success(string key, string result)
        {
            // The raw result is stored before the callback runs, so the callback can already read
            // it through AccelTools.
            AccelTools.SetUser(result);
            callBack?.UserSuccess(result);
        }
    }
}
