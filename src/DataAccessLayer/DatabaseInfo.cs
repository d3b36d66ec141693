namespace DataAccessLayer
{
    /// <summary>
    /// Connection details of the central SQL Server database.
    /// </summary>
    public class DatabaseInfo
    {
        public string ServerName { get; set; }

        public string DatabaseName { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public bool WindowsAuthentication { get; set; }
    }
}
