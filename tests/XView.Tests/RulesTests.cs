/*
 * Tests two rules on the XView side, using the shared XOR server fixture. A MadConverter round
 * trip, to external coordinates and back to internal, must restore the vertices and both observer
 * points. The view model's DebugC11 flag must not change while a C11 answer is awaited. The
 * converter needs the fixture's configured variables and an external C11 before it converts
 * anything.
 */
using System;
using Talmerel.Xor;
using Talmerel.Xor.Common;
using TypeLib;
using TypeLib.Talmerel.Items;
using XView.MVVM;
using Xunit;

namespace XView.Tests
{
    [Collection("XView")]
    public class RulesTests
    {
        /// <summary>
        /// xUnit makes one fixture for the whole "XView" collection, so these Variables are the
        /// ones the fixture already bound to its engine and fired PreLoad on.
        /// </summary>
        private readonly XorServerFixture _server;

        public RulesTests(XorServerFixture server) => _server = server;

        [Fact]
        public void MadConverter_ToExternalThenToInternal_GivesBackVerticesAndObserver()
        {
            var converter = new MadConverter();
            Assert.True(converter.Initialize(_server.Variables));
            // The external C11 is set before either conversion, and this test relies on it staying
            // in place for both directions.
            converter.SetC11External(new C11
            {
                phi_tp = 55.75 / Constants.RAD_DEG, lamda_tp = 37.61 / Constants.RAD_DEG,
                phi_to = 55.80 / Constants.RAD_DEG, lamda_to = 37.70 / Constants.RAD_DEG
            });
            var original = new[]
            {
                new Vector3d { X = 2846000, Y = 2194000, Z = 5248000 },
                new Vector3d { X = 2841000, Y = 2199000, Z = 5251000 },
                new Vector3d { X = 2843000, Y = 2196000, Z = 5256000 }
            };
            var c12 = new C12
            {
                Header = new C12Header { M = 1, N = 0, Obs = new Observer { EcefST = original[1], EcefTp = original[2] } },
                V = new[] { original[0] }
            };

            converter.C12ToExternal(ref c12);
            // The first conversion must move the vertex by more than 1000, so a conversion that
            // did nothing fails here instead of passing the round-trip checks below.
            Assert.True(Vector3d.Distance(original[0], c12.V[0]) > 1000);
            converter.C12ToInternal(ref c12);

            Assert.Equal(0, Vector3d.Distance(original[0], c12.V[0]), 1e-3);
            // The observer's EcefST and EcefTp are checked as well as the vertex, so the header's
            // observer must go through both conversions too.
            Assert.Equal(0, Vector3d.Distance(original[1], c12.Header.Obs.EcefST), 1e-3);
            Assert.Equal(0, Vector3d.Distance(original[2], c12.Header.Obs.EcefTp), 1e-3);
        }

        [Fact]
        public void DebugC11_DoesNotChangeWhileAnAnswerIsAwaited()
        {
            ViewModel.Instance.C11WaitAnswer = true;
            ViewModel.Instance.DebugC11 = true;
            Assert.False(ViewModel.Instance.DebugC11);

            ViewModel.Instance.C11WaitAnswer = false;
            ViewModel.Instance.DebugC11 = true;
            Assert.True(ViewModel.Instance.DebugC11);
            // ViewModel.Instance is shared by every test in the collection, so the flag is put
            // back to false.
            ViewModel.Instance.DebugC11 = false;
        }
    }
}
