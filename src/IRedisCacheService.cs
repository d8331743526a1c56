using System.Threading.Tasks;

namespace Telvenor.Helper
{
    /// <summary>
    ///     <para>Redis cache operasyonlarını yönetmek için generic cache servis arayüzü</para>
    ///     <para>Bu servis, uygulama genelinde cache işlemleri için standart bir arayüz sağlar</para>
    /// </summary>
    public interface IRedisCacheService
    {
        /// <summary>
        ///     <para>Cache'e belirtilen anahtar ile bir değer yazar</para>
        /// </summary>
        /// <typeparam name="T">Objenin direct class ı olmalı</typeparam>
        /// <param name="key">Cache anahtarı</param>
        /// <param name="value">Cache'lenecek değer</param>
        /// <param name="exseconds">Expire süresi (saniye)</param>
        Task<bool> Set<T>(string key, T value, int? exseconds) where T : class;

        /// <summary>
        ///     <para>Cache'e belirtilen anahtar ile string bir değer yazar</para>
        /// </summary>
        /// <param name="key">Cache anahtarı</param>
        /// <param name="value">Cache'lenecek string değer</param>
        /// <param name="exseconds">Expire süresi (saniye)</param>
        Task<bool> SetString(string key, string value,int? exseconds);

        /// <summary>
        ///     <para>Cache'den belirtilen anahtara karşılık gelen değeri getirir</para>
        /// </summary>
        /// <typeparam name="T">Cache'lenmiş objenin tipi</typeparam>
        /// <param name="key">Cache anahtarı</param>
        /// <returns>Cache'deki değer veya null</returns>
        Task<T?> Get<T>(string key) where T : class;

        /// <summary>
        ///     <para>Cache'den belirtilen anahtara karşılık gelen string değeri getirir</para>
        /// </summary>
        /// <param name="key">Cache anahtarı</param>
        Task<string?> GetString(string key);

        /// <summary>
        ///     <para>Cache'den belirtilen anahtardaki objeyi siler</para>
        /// </summary>
        /// <param name="key">Silinecek cache anahtarı</param>
        /// <returns>İşlem başarılı mı</returns>
        bool KeyDelete(string key);
    }
}
