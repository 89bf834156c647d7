/*
 * Declares an enum with three members, internal to its assembly because it has no access modifier.
 */
namespace UniversalETL {
	enum ObjectType	{otPartition, otMeasugeGroup, otDimension}
}
