// Stand-in for the Capture library's document parser (namespace HPACapture.Library).
//
// The .docx layout it reads, paragraph by paragraph:
// - Title: the first paragraph in style "Title".
// - "Volume: ..." and "Version: ..." paragraphs give Volume and Version.
// - "Function: Name" starts a function; the steps after it are that function's steps.
// - A step is a paragraph that starts with a key such as 1, 1.2 or 1.2.3 (a dot may follow it),
//   then its content. Highlighted runs in a step are its review text, and their highlight colour
//   its review colour. Steps before the first function are the workflow's own steps.
// A file that is not a readable .docx throws.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace HPACapture.Library
{
    public class ParsedWorkflow
    {
        public string Title { get; set; }
        public string Volume { get; set; }
        public string Version { get; set; }
        public List<WorkflowStep> Steps { get; } = new List<WorkflowStep>();
        public Dictionary<string, List<WorkflowStep>> Functions { get; } = new Dictionary<string, List<WorkflowStep>>();
    }

    public static class WorkflowParser
    {
        public const string FunctionPrefix = "Function:";
        public static readonly Regex StepLine = new Regex(@"^(\d+(?:\.\d+)*)\.?\s+(.+)$");

        public static ParsedWorkflow ParseWordToDtos(string path)
        {
            ParsedWorkflow result = new ParsedWorkflow();
            List<WorkflowStep> steps = result.Steps;
            using WordprocessingDocument doc = WordprocessingDocument.Open(path, false);
            Body body = doc.MainDocumentPart?.Document?.Body ?? throw new InvalidOperationException("The document has no body.");
            foreach (Paragraph p in body.Descendants<Paragraph>())
            {
                string text = p.InnerText.Trim();
                string style = p.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                Match step = StepLine.Match(text);
                if (result.Title == null && style == "Title")
                    result.Title = text;
                else if (text.StartsWith("Volume:", StringComparison.OrdinalIgnoreCase))
                    result.Volume = text.Substring(7).Trim();
                else if (text.StartsWith("Version:", StringComparison.OrdinalIgnoreCase))
                    result.Version = text.Substring(8).Trim();
                else if (text.StartsWith(FunctionPrefix, StringComparison.OrdinalIgnoreCase))
                    result.Functions[text.Substring(FunctionPrefix.Length).Trim()] = steps = new List<WorkflowStep>();
                else if (step.Success)
                {
                    List<Run> marked = p.Descendants<Run>().Where(r => r.RunProperties?.Highlight?.Val != null).ToList();
                    steps.Add(new WorkflowStep
                    {
                        Key = step.Groups[1].Value,
                        Content = step.Groups[2].Value,
                        ReviewText = marked.Count > 0 ? string.Concat(marked.Select(r => r.InnerText)).Trim() : null,
                        ReviewColor = marked.Count > 0 ? marked[0].RunProperties.Highlight.Val.ToString() : null
                    });
                }
            }
            return result;
        }
    }
}
