/*
 * Gauss writes each unknown as a "name = value" line on the console, so the test captures
 * Console.Out and parses it. The system 3x+2y-z=1, 2x-2y+4z=-2, -x+0.5y-z=0 has the solution 1,
 * -2, -2, checked to six places.
 */
using System;
using System.IO;
using System.Linq;
using Calibrator;
using Xunit;

namespace Calibrator.Tests
{
    public class SLAUTests
    {
        [Fact]
        public void GaussPrintsEachUnknownUnderItsName()
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                SLAU.Gauss(new double[,] { { 1 }, { -2 }, { 0 } },
                    new double[,] { { 3, 2, -1 }, { 2, -2, 4 }, { -1, 0.5, -1 } }, 3, 3);
            }
            finally
            {
                // Console.Out is restored in finally so later output is not lost into the buffer.
                Console.SetOut(console);
            }

            var x = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(" = ")).ToDictionary(pair => pair[0], pair => double.Parse(pair[1]));
            Assert.Equal(1, x["x0"], 6);
            Assert.Equal(-2, x["x1"], 6);
            Assert.Equal(-2, x["x2"], 6);
        }
    }
}
