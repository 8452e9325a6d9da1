/*
 * Produces a Base64 HMAC-SHA256 signature over a name-value collection. The signed text is its
 * pairs sorted by key as key=value joined by '|', leaving out any key named hmac in any case.
 * WhatIHashed returns that same text unhashed, so both must build it identically.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Specialized;

namespace MiviRex
{
    class Encryption
    {
        public static string ComputeHash(string secretKey, NameValueCollection nvc)
        {
            StringBuilder sb = new StringBuilder();
            // Example: b=2, a=1, HMAC=x gives "a=1|b=2".
            foreach (string key in nvc.AllKeys.OrderBy(k => k))
            {
                if (key.ToLower() == "hmac")
                {
                    
                }
                else
                    sb.AppendFormat("{0}={1}|", key, nvc[key]);
            }
            // TrimEnd also strips any '|' that ends the last value itself.
            string stringToHash = sb.ToString().TrimEnd(new char[] { '|' });

            return ComputeHash(secretKey, stringToHash);
        }

        public static string ComputeHash(string secretKey, string stringToHash)
        {
            // Key and message are both UTF-8 encoded; the 32-byte digest comes back as 44 Base64
            // characters.
            byte[] byteSecretKey = Encoding.UTF8.GetBytes(secretKey);
            byte[] byteStringToHash = Encoding.UTF8.GetBytes(stringToHash);
            using (HMACSHA256 encryptor = new HMACSHA256(byteSecretKey))
            {
                byte[] hashed = encryptor.ComputeHash(byteStringToHash);
                return Convert.ToBase64String(hashed);
            }
        }


        /// <summary>
        /// For testing purposes if you need to see what went into the hash
        /// </summary>
        /// <param name="nvc"></param>
        /// <returns></returns>
        public static string WhatIHashed(NameValueCollection nvc)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string key in nvc.AllKeys.OrderBy(k => k))
            {
                if (key.ToLower() == "hmac")
                {

                }
                else
                    sb.AppendFormat("{0}={1}|", key, nvc[key]);
            }
            return sb.ToString().TrimEnd(new char[] { '|' });
        }
    }
}
