/*
 * Plain result record for a license key check: validity, error text, key, expiry, flags and
 * version, where a null Expires reads as lifetime.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Ixnero
{
    public class LicenseInfo
    {
        public bool Valid;
        public string Error = "";
        public string Key = "";
        public DateTime? Expires;
        public int Flags;
        public int Version;
        public bool Lifetime { get { return Expires == null; } }
        /// <summary>
        /// Uses License.ValidityText whenever the key is valid or has an expiry, otherwise
        /// 'Inválida'.
        /// </summary>
        public string ValidityText { get { return Valid || Expires != null ? License.ValidityText(Expires) : "Inválida"; } }
    }

}
