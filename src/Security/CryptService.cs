/*
 * Wraps ASP.NET Core Data Protection. Each call creates a protector whose purpose is the given
 * key, so text protected under one key unprotects only under the same key. The 1 ms delay makes
 * the methods yield before their synchronous work.
 */
using Microsoft.AspNetCore.DataProtection;

namespace Telvenor.Helper.Security
{
    public class CryptService
    {
        private readonly IDataProtectionProvider _dataProtectionProvider;

        public CryptService(IDataProtectionProvider dataProtectionProvider)
        {
            _dataProtectionProvider = dataProtectionProvider;
        }

        public async Task<string> Encrypt(string input, string key)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(1));
            var protector = _dataProtectionProvider.CreateProtector(key);
            return protector.Protect(input);
        }

        public async Task<string> Decrypt(string input, string key)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(1));
            var protector = _dataProtectionProvider.CreateProtector(key);
            // Unprotect throws if the input was protected under another key or has been altered.
            return protector.Unprotect(input);
        }
    }
}
