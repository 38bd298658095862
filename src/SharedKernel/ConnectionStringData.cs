using System.Data.SqlClient;

namespace SharedKernel
{
    public static class ConnectionStringData
    {
        /// <summary>
        /// Builds a SqlClient connection string on top of baseConnectionString (null for none): Windows
        /// integrated security when no user id is given, else that user and password.
        /// </summary>
        public static string GetConnectionString(string baseConnectionString, string server, string database, string userId = null, string password = null)
        {
            var builder = new SqlConnectionStringBuilder(baseConnectionString) { DataSource = server, InitialCatalog = database };
            if (string.IsNullOrEmpty(userId))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = userId;
                builder.Password = password;
            }
            return builder.ConnectionString;
        }
    }
}
