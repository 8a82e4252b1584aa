/*
 * Checks that CaptureComplexityInvoker passes a model's sections to the complexity engine and maps
 * its reply back. A model with two workflow steps and one function with one step must give the
 * engine's score and metrics, and a null model must throw ArgumentNullException.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorleVex.Models;
using TorleVex.Services;
using Xunit;

namespace TorleVex.Tests
{
    public class CaptureComplexityInvokerTests
    {
        [Fact]
        public async Task Calculate_MapsTheEngineScoreAndMetrics()
        {
            VeltavexModel model = new VeltavexModel();
            model.Sections.AddToSection("Steps", "1 Open the portal");
            model.Sections.AddToSection("Steps", "1.1 Sign in");
            model.Sections.AddToSection("Functions", "Function: Lookup");
            model.Sections.AddToSection("Functions", "1 Search the member");

            ComplexityResult result = await new CaptureComplexityInvoker().CalculateAsync(model, CancellationToken.None);

            // Steps weigh their depth (1 + 2), the function 2 plus its step (1).
            Assert.Equal("Simple (6)", result.OverallScore);
            // Only these two metrics are compared, in the engine's order, so the index and tier
            // metrics do not affect this check.
            Assert.Equal(new[] { ("Number of steps", "2"), ("Functions", "1") },
                result.Metrics.Where(m => m.Name is "Number of steps" or "Functions").Select(m => (m.Name, m.Value)));
        }

        [Fact]
        public async Task Calculate_WithoutAModel_Throws()
        {
            await Assert.ThrowsAsync<ArgumentNullException>(() => new CaptureComplexityInvoker().CalculateAsync(null, CancellationToken.None));
        }
    }
}
