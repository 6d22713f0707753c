/*
 * Turns the query part of an authorization redirect URI into an authorize code or an error code
 * and description, which callers read from properties that only the constructor can set.
 */
using System;

namespace LiveConnectDesktopSample
{
    public class AuthResult
    {
        string authorizeCode;
        string errorCode;
        string errorDescription;
        public AuthResult(Uri resultUri)
        {
            string result = resultUri.Query;
            // Drops a leading '?' and splits on '&'; for "?code=abc&state=xyz" the pairs are
            // code=abc and state=xyz, so AuthorizeCode becomes "abc" and state is ignored. A
            // repeated key keeps its last value.
            string[] parameters = result.TrimStart(new char[] { '?' }).Split(new char[] { '&' });
            foreach (string parameter in parameters)
            {
                string[] parmValPair = parameter.Split(new char[] { '=' });

                switch (parmValPair[0])
                {
                    case "code":
                        AuthorizeCode = parmValPair[1];
                        break;

                    case "error":
                        ErrorCode = parmValPair[1];
                        break;

                    case "error_description":
                        // Only the description is percent-decoded; code and error values are
                        // stored as they appear.
                        ErrorDescription = Uri.UnescapeDataString(parmValPair[1]);
                        break;
                }
            }
        }

        public string AuthorizeCode
        {
            get { return this.authorizeCode; }
            private set { this.authorizeCode = value; }
        }

        public string ErrorCode
        {
            get { return this.errorCode; }
            private set { this.errorCode = value; }
        }

        public string ErrorDescription
        {
            get { return this.errorDescription; }
            private set { this.errorDescription = value; }
        }
        
    }

}
