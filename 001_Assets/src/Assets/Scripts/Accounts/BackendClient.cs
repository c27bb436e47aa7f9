namespace AlsaTo.Accounts
{
    public struct BackendResponse
    {
        /// <summary>
        /// HTTP status, or 0 when the server could not be reached at all.
        /// </summary>
        public long status;
        public string body;
        public string error;

        public bool Ok { get { return status >= 200 && status < 300; } }
        public bool Unreachable { get { return status == 0; } }
    }
}
