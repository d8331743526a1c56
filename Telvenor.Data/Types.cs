using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;

namespace Telvenor.Data
{
    public enum ConnectionType
    {
        /// <summary>
        /// The provider chosen by a CommandHelperExtention call such as UseSql().
        /// </summary>
        Default,
        MsSql,
        MicrosoftSqlServer
    }

    /// <summary>
    /// A T-SQL command with the item whose properties are its parameters.
    /// </summary>
    public class TSqlExec
    {
        public string Command { get; set; }
        public object Item { get; set; }
    }

    /// <summary>
    /// Wraps a result under one property.
    /// </summary>
    public class h<T>
    {
        public h(T data)
        {
            Data = data;
        }

        public T Data { get; set; }
    }

    public static class NotificationEventCache
    {
        /// <summary>
        /// A notification to send: who to, a title and a text.
        /// </summary>
        public class NotificationRequest
        {
            public string Alici { get; set; }
            public string Baslik { get; set; }
            public string Mesaj { get; set; }
        }

        public static BlockingCollection<NotificationRequest> WaitingMessages { get; set; } = new BlockingCollection<NotificationRequest>(5000000);

        public static NotificationRequest GetNextNotificationRequest()
        {
            WaitingMessages.TryTake(out NotificationRequest ret);
            return ret;
        }
    }

    public static class DatabaseCommandHelper
    {
        /// <summary>
        /// The [Table] name, else the class name.
        /// </summary>
        internal static string TableName(Type type) => type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name;

        /// <summary>
        /// Public read/write properties without [NotMapped].
        /// </summary>
        internal static PropertyInfo[] Columns(Type type) => type.GetProperties()
            .Where(p => p.CanRead && p.CanWrite && p.GetCustomAttribute<NotMappedAttribute>() == null).ToArray();

        public static string TakeInsertCommand(object model, bool includeId)
        {
            var type = model.GetType();
            var columns = Columns(type).Select(p => p.Name).Where(n => includeId || n != "Id").ToList();
            return $"INSERT INTO [{TableName(type)}] ({string.Join(", ", columns.Select(c => $"[{c}]"))}) VALUES ({string.Join(", ", columns.Select(c => "@" + c))})";
        }
    }
}

namespace Telvenor.Data.MsSQL
{
    public static class CommandHelperExtention
    {
        public static ConnectionType Default { get; private set; } = ConnectionType.Default;

        /// <summary>
        /// Makes ConnectionType.Default mean SQL Server.
        /// </summary>
        public static void UseSql()
        {
            Default = ConnectionType.MsSql;
        }
    }
}
