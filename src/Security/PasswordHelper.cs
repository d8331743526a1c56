/*
 * ProtextPass runs the user's Password through Crypt.CryptPassword twice, the second time with the
 * user's Guid as an extra argument. CheckPass undoes both steps in reverse order and compares the
 * result with the given password. The Guid must therefore not change after protection.
 */
using Telvenor.Model.General;

namespace Telvenor.Helper.Security
{
    public static class PasswordHelper
    {
        public static async Task<SSOKullanici> ProtextPass(this SSOKullanici sSOKullanici)
        {
            //Password iki adımda şifrelenir.
            var fkey = await Crypt.CryptPassword(sSOKullanici.Password);

            //ikincisi Guid uzerinden şifreleniyor.
            sSOKullanici.Password = await Crypt.CryptPassword(fkey, sSOKullanici.Guid.ToString());

            return sSOKullanici;
        }

        public static async Task<bool> CheckPass(this SSOKullanici sSOKullanici, string sifre)
        {
            var fkey = await Crypt.DecryptPassword(sSOKullanici.Password, sSOKullanici.Guid.ToString());
            // The == comparison is ordinal, so it is case-sensitive.
            return await Crypt.DecryptPassword(fkey) == sifre;
        }
    }
}
