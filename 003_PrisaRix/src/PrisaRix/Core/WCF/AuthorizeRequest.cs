/*
 * Serializable data holders for an authorization exchange: a request naming an API URL and an
 * application id, and a response carrying a URL and a token.
 */
using System;

namespace PrisaRix.Core.WCF
{
    [Serializable]
    public class AuthorizeRequest
    {

        string _APIUrl;
        public string APIUrl
        {
            get
            {
                return _APIUrl;
            }
            set
            {
                _APIUrl = value;
            }
        }

        string _AppID;
        public string AppID
        {
            get
            {
                return _AppID;
            }
            set
            {
                _AppID = value;
            }
        }
    }


    [Serializable]
    public class AuthorizeResponse
    {

        string _RealUrl;
        public string RealUrl
        {
            get
            {
                return _RealUrl;
            }
            set
            {
                _RealUrl = value;
            }
        }


        /// <summary>
        /// The token is kept as raw bytes, the same type the service reads from the token value
        /// header.
        /// </summary>
        byte[] _Token;
        public byte[] Token
        {
            get
            {
                return _Token;
            }
            set
            {
                _Token = value;
            }
        }
    }







}
