using System;

namespace SQLite
{
    /// <summary>
    /// Represents an exception thrown by the SQLite engine.
    /// </summary>
    public class SQLiteException : Exception
    {
        /// <summary>
        /// The result of the SQL statement emitted by this database
        /// </summary>
        public SQLite3.Result Result
        {
            get;
            private set;
        }

        /// <summary>
        /// Protected, so instances are made through New.
        /// </summary>
        protected SQLiteException(SQLite3.Result r, string message)
            : base(message)
        {
            Result = r;
        }

        public static SQLiteException New(SQLite3.Result r, string message)
        {
            return new SQLiteException(r, message);
        }
    }
}
