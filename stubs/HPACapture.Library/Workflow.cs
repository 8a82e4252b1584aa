// Stand-in for the Capture library (namespace HPACapture.Library), which belongs to the separate
// Capture program and can't be had here. It holds only the members that TorleVex and the
// Capture.Complexity stand-in call.
//
// Complexity rule: every step counts its depth (1 for "1", 2 for "1.2", 3 for "1.2.3"), a step
// with review text counts 1 more, and every function counts 2 plus its own steps by the same rule.
// Tier: below 20 Simple, below 50 Medium, else Complex.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace HPACapture.Library
{
    public class WorkflowStep
    {
        public string Key { get; set; }
        public string Content { get; set; }
        public string ReviewText { get; set; }
        public string ReviewColor { get; set; }

        public int Weight => Key.Split('.').Length + (string.IsNullOrEmpty(ReviewText) ? 0 : 1);
    }

    public class Function
    {
        public Workflow Owner { get; private set; }
        public string Name { get; set; }
        public List<WorkflowStep> Steps { get; } = new List<WorkflowStep>();

        public static Function Create(Workflow owner) => new Function { Owner = owner };
    }

    public class Workflow : INotifyPropertyChanged
    {
        private string _Version;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }
        public string Volume { get; set; }
        public string Version => _Version;
        public int HubId { get; set; }

        public List<WorkflowStep> WorkflowSteps { get; } = new List<WorkflowStep>();
        public List<Function> Functions { get; } = new List<Function>();
        public List<string> Appendices { get; } = new List<string>();
        public List<string> Attachments { get; } = new List<string>();

        // Complexity read from a saved file; a workflow built from a document has none.
        public int _LoadedComplexity;

        public int NumberOfSteps => WorkflowSteps.Count;

        public int ComplexityIndex =>
            WorkflowSteps.Sum(s => s.Weight) + Functions.Sum(f => 2 + f.Steps.Sum(s => s.Weight));

        public string ComplexityTier => ComplexityIndex < 20 ? "Simple" : ComplexityIndex < 50 ? "Medium" : "Complex";

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Adds a step to a Workflow or to a Function.</summary>
        public static void ParseWorkflowStep(string key, string content, string reviewText, string reviewColor, object container)
        {
            WorkflowStep step = new WorkflowStep { Key = key, Content = content, ReviewText = reviewText, ReviewColor = reviewColor };
            switch (container)
            {
                case Workflow workflow: workflow.WorkflowSteps.Add(step); break;
                case Function function: function.Steps.Add(step); break;
                default: throw new ArgumentException("A step belongs to a Workflow or a Function.", nameof(container));
            }
        }

        /// <summary>The workflow as text: a header, then its steps and functions, each part as its flag says.</summary>
        public string GenerateFileContent(int indent, bool includeVersions, bool includeHeader, bool includeSteps, bool includeFunctions,
            bool includeReviews, bool includeComplexity, bool includeAppendices, bool includeAttachments)
        {
            string pad = new string(' ', indent);
            StringBuilder sb = new StringBuilder();
            if (includeHeader)
            {
                sb.AppendLine(pad + "Name: " + Name);
                sb.AppendLine(pad + "Volume: " + Volume);
            }
            if (includeVersions) sb.AppendLine(pad + "Version: " + Version);
            if (includeComplexity) sb.AppendLine(pad + $"Complexity: {ComplexityIndex} {ComplexityTier}");
            if (includeSteps) AppendSteps(sb, pad, WorkflowSteps, includeReviews);
            if (includeFunctions)
            {
                foreach (Function f in Functions)
                {
                    sb.AppendLine(pad + "Function: " + f.Name);
                    AppendSteps(sb, pad + "  ", f.Steps, includeReviews);
                }
            }
            if (includeAppendices) Appendices.ForEach(a => sb.AppendLine(pad + "Appendix: " + a));
            if (includeAttachments) Attachments.ForEach(a => sb.AppendLine(pad + "Attachment: " + a));
            return sb.ToString();
        }

        private static void AppendSteps(StringBuilder sb, string pad, List<WorkflowStep> steps, bool includeReviews)
        {
            foreach (WorkflowStep s in steps)
            {
                sb.AppendLine(pad + s.Key + " " + s.Content);
                if (includeReviews && !string.IsNullOrEmpty(s.ReviewText)) sb.AppendLine(pad + "  Review (" + s.ReviewColor + "): " + s.ReviewText);
            }
        }

        /// <summary>Writes a temporary file beside the target, then moves it into place.</summary>
        public void AtomicSave(string path, string content)
        {
            string temp = path + ".tmp";
            File.WriteAllText(temp, content);
            File.Move(temp, path, true);
        }
    }

    public static class Ext
    {
        /// <summary>Gzip, then Base64.</summary>
        public static string Compress(string text)
        {
            using MemoryStream output = new MemoryStream();
            using (GZipStream gzip = new GZipStream(output, CompressionLevel.Optimal))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return Convert.ToBase64String(output.ToArray());
        }
    }
}
