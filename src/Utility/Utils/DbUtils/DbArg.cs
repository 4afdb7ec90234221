namespace Utility.Utils.DbUtils
{
    /// <summary>
    /// One command parameter: its SqlDbType as an int, its size (-1 or less leaves the size to
    /// the provider) and its value.
    /// </summary>
    public class DbArg
    {
        public int ArgType { get; set; }

        public int ArgSize { get; set; }

        public object ArgValue { get; set; }
    }
}
