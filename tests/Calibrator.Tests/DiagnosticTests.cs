/*
 * Checks that Calc gives 0 for constant or single readings, and about 2.83 for 10 and 14: mean 12,
 * squared deviations sum to 8, divided by n-1 gives 8, square root 2.83.
 */
using System.Collections.Generic;
using Calibrator;
using Xunit;

namespace Calibrator.Tests
{
    public class DiagnosticTests
    {
        [Fact]
        public void SensorDataCountsAsValidOnlyWhenItVaries()
        {
            Assert.Equal(0, Diagnostic.Calc(new List<int> { 500, 500, 500, 500 }));
            Assert.Equal(0, Diagnostic.Calc(new List<int> { 500 }));
            Assert.Equal(2.83, Diagnostic.Calc(new List<int> { 10, 14 }), 2);
        }
    }
}
