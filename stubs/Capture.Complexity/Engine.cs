// Stand-in for the Capture complexity engine Capture.Complexity.dll, which ships with the separate
// Capture program and can't be had here. TorleVex's CaptureComplexityInvoker loads it from the
// app folder and calls Engine.CalculateComplexity with the document's text. The breakdown follows
// the same rule as the Capture library stand-in: the text's step and function lines make a
// Workflow, which computes the index and tier.
using System;
using System.Text.RegularExpressions;
using HPACapture.Library;

namespace Capture.Complexity
{
    public class Engine
    {
        public static object CalculateComplexity(string documentText)
        {
            Workflow workflow = new Workflow();
            object container = workflow;
            foreach (string raw in (documentText ?? string.Empty).Split('\n'))
            {
                string line = raw.Trim();
                Match step = WorkflowParser.StepLine.Match(line);
                if (line.StartsWith(WorkflowParser.FunctionPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    Function function = Function.Create(workflow);
                    function.Name = line.Substring(WorkflowParser.FunctionPrefix.Length).Trim();
                    workflow.Functions.Add(function);
                    container = function;
                }
                else if (step.Success)
                {
                    Workflow.ParseWorkflowStep(step.Groups[1].Value, step.Groups[2].Value, null, null, container);
                }
            }

            return new
            {
                OverallScore = $"{workflow.ComplexityTier} ({workflow.ComplexityIndex})",
                Metrics = new[]
                {
                    new { Name = "Overall complexity index", Value = workflow.ComplexityIndex.ToString() },
                    new { Name = "Complexity tier", Value = workflow.ComplexityTier },
                    new { Name = "Number of steps", Value = workflow.NumberOfSteps.ToString() },
                    new { Name = "Functions", Value = workflow.Functions.Count.ToString() }
                }
            };
        }
    }
}
