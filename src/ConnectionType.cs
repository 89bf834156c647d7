/*
 * Declares a public three-member enum whose members take the default values 0, 1 and 2.
 */
namespace UniversalETL
{
    public enum ConnectionType
    {
        ctSqlServer,
        ctOracle,
        ctPostgreSQL
    }
}
