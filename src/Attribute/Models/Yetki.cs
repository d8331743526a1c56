/*
 * Holds two strings, Guid and AuthType, which the constructor sets and which stay writable
 * afterwards.
 */
using System;

namespace Telvenor.Helper.Attribute.Models
{
    public class Yetki
    {
        public Yetki(string guid, string authType)
        {
            Guid = guid;
            AuthType = authType;
        }

        public string Guid { get; set; }
        public string AuthType { get; set; }

    }
}
