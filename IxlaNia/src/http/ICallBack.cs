namespace IxlaNia.http
{
    /// <summary>
    /// Receives the outcome of one request, named by its API key.
    /// </summary>
    public interface ICallBack
    {
        void Success(string key, string result);

        void Failure(string key, string error);
    }
}
