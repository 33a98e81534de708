/*
 * Declares the estimator choice, median or mean, with each value's protobuf name.
 */
using Google.Protobuf.Reflection;

namespace Dravario.Proto.OneV1;


public enum Estimator
{
    [OriginalName("ESTIMATOR_MEDIAN")] Median = 0,
    [OriginalName("ESTIMATOR_MEAN")] Mean = 1,
}
