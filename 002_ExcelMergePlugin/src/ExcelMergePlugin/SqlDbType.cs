namespace ExcelMergePlugin
{
    /// <summary>Stored as its int and listed in this order by the connection editor.</summary>
    public enum SqlDbType { SQLite, MySQL, SQLServer, Oracle, Access, CsvTxt }
}
