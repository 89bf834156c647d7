/*
 * Declares a public two-member enum in which opOracle defaults to 0 and opMicrosoft to 1.
 */
namespace UniversalETL
{
	public enum OracleProviderType
	{
		opOracle,
		opMicrosoft
	}
}
