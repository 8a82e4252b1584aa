using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using TorleVex.Models;

namespace TorleVex.Services
{
    /// <summary>
    /// Invokes a dll export shipped with the VELTAVEX-Capture project that computes
    /// the same complexity breakdown the Capture app displays.
    ///
    /// Interop contract:
    /// - The Capture assembly must be present in the same directory as this app
    ///   (the helper looks for "Capture.Complexity.dll").
    /// - The assembly should contain a public type named:
    ///       Capture.Complexity.Engine
    ///   with a public method named CalculateComplexity (static, or instance with a
    ///   public parameterless constructor) that accepts the VELTAVEX model, the raw
    ///   document text, or no arguments.
    ///
    /// If the Capture exposes a different shape, add an adapter assembly that
    /// implements a small public method with that name that returns the full
    /// breakdown object. This isolates Capture from the helper app and avoids
    /// duplicating logic.
    /// </summary>
    public class CaptureComplexityInvoker
    {
        // Expected filename for the Capture complexity dll, looked up in the application folder.
        private const string ExpectedAssemblyFileName = "Capture.Complexity.dll";

        // Expected type/method names. The helper uses reflection to discover an
        // entry point that accepts the VELTAVEX model or a raw document string and
        // returns an object with a breakdown. If your Capture implementation
        // exposes a different name/type, create an adapter type in the Capture
        // repo that implements these public methods and copy that into the runtime folder.
        private const string ExpectedTypeFullName = "Capture.Complexity.Engine";
        private const string ExpectedMethodName = "CalculateComplexity";

        public async Task<ComplexityResult> CalculateAsync(
            VeltavexModel model,
            CancellationToken ct)
        {
            // The model is validated before the file check so a null argument is reported as such
            // even when the engine is missing. Cancellation is checked only once here; the
            // reflective call itself cannot be cancelled.
            if (model == null) throw new ArgumentNullException(nameof(model));
            ct.ThrowIfCancellationRequested();

            // Look for the Capture assembly in the app output folder.
            string baseDir = AppContext.BaseDirectory;
            string asmPath = Path.Combine(baseDir, ExpectedAssemblyFileName);

            // Checking existence first turns a missing file into setup guidance; LoadFrom would
            // otherwise throw FileNotFoundException.
            if (!File.Exists(asmPath))
            {
                throw new InvalidOperationException(
                    $"Capture complexity engine not found. To calculate complexity with the identical logic used in Capture you must provide the Capture engine assembly." +
                    $"\n\nPlace the assembly named \"{ExpectedAssemblyFileName}\" into the application folder: {baseDir}" +
                    $"\n\nThe invoker expects the assembly to contain a type named \"{ExpectedTypeFullName}\" with a method \"{ExpectedMethodName}\" that accepts an VELTAVEX model or raw document text. If Capture exposes a different plugin shape, create a small adapter assembly implementing a public static method with name \"{ExpectedMethodName}\" that returns the full complexity breakdown." +
                    "\n\nThis project is intentionally pluggable to avoid duplicating Capture logic.\n");
            }

            // Only TargetInvocationException with an inner exception is rewrapped; load and
            // type-discovery errors, such as ReflectionTypeLoadException from GetTypes, propagate
            // unchanged.
            try
            {
                // Load assembly from disk.
                Assembly asm = Assembly.LoadFrom(asmPath);

                // Find the canonical type first. If missing, fall back to searching
                // for any public type that exposes the expected method.
                Type? type = asm.GetTypes().FirstOrDefault(t => t.FullName == ExpectedTypeFullName);
                // The fallback takes the first type in assembly order that has any public method
                // with the expected name, so adding types to the assembly can change which one is
                // chosen.
                if (type == null)
                {
                    // fallback: find any type with a method of the expected name
                    type = asm.GetTypes().FirstOrDefault(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                                                                 .Any(m => m.Name == ExpectedMethodName));
                }

                if (type == null)
                    throw new InvalidOperationException(
                        $"Capture assembly found at {asmPath} but expected type {ExpectedTypeFullName} was not present. Create an adapter type that exposes a public method named {ExpectedMethodName}.");

                // Find candidate method on the type.
                var method = type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
                                 .FirstOrDefault(m => m.Name == ExpectedMethodName);

                if (method == null)
                    throw new InvalidOperationException($"Expected method \"{ExpectedMethodName}\" not found on type \"{type.FullName}\" in {asmPath}.");

                // If instance method, create an instance (requires a default/no-arg ctor).
                object? instance = null;
                if (!method.IsStatic)
                {
                    // Only a public parameterless constructor is looked up, so the instance case
                    // fails with a clear message instead of inside Activator.
                    var ctor = type.GetConstructor(Type.EmptyTypes);
                    if (ctor == null)
                        throw new InvalidOperationException($"Method {ExpectedMethodName} is instance method but {type.FullName} has no public parameterless constructor.");
                    instance = Activator.CreateInstance(type);
                }

                // Determine parameters.
                var parameters = method.GetParameters();
                // Only the first overload with the expected name is examined; a supported overload
                // declared after an unsupported one is never tried and the call ends in the
                // unsupported-signature error.
                object? result;

                // Case A: method accepts the VELTAVEX model object.
                if (parameters.Length == 1 && parameters[0].ParameterType == typeof(VeltavexModel))
                {
                    // Case A matches the exact VeltavexModel type from this app's assembly; if the
                    // engine references a separately loaded copy of that assembly, the types
                    // differ and this branch is skipped.
                    result = method.Invoke(instance, new object[] { model });
                }
                // Case B: method accepts raw doc string (full document text).
                else if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
                {
                    // Paragraphs are joined with the platform newline, so the text passed differs
                    // between Windows (CRLF) and Unix (LF); an engine that counts characters or
                    // line breaks sees different input per platform.
                    string docText = string.Join(Environment.NewLine, model.AllParagraphs());
                    result = method.Invoke(instance, new object[] { docText });
                }
                // Case C: method is parameterless (rare).
                else if (parameters.Length == 0)
                {
                    result = method.Invoke(instance, null);
                }
                else
                {
                    throw new InvalidOperationException(
                        $"Capture method {ExpectedMethodName} has unsupported signature. The helper expects: (VeltavexModel), (string) or parameterless.");
                }

                // A null result is reported here rather than producing an empty ComplexityResult,
                // so a caller never mistakes it for a document with no metrics.
                if (result == null) throw new InvalidOperationException("Capture method returned null.");

                // If the Capture engine already returns ComplexityResult, return it directly.
                if (result is ComplexityResult cr)
                    return await Task.FromResult(cr);

                // Otherwise, map generic return shapes into our ComplexityResult.
                var resType = result.GetType();

                // Map common shapes:
                // - object has .OverallScore and .Metrics (IEnumerable)
                // - or object has property "Score" + "Metrics"
                // Try to detect an overall score property and a metrics collection.
                PropertyInfo? overallProp = resType.GetProperty("OverallScore") ?? resType.GetProperty("Score");
                // A metrics property that is not IEnumerable (or is null) is ignored, leaving
                // Metrics empty rather than failing. A string property named Metrics is
                // IEnumerable and would be mapped one character at a time.
                PropertyInfo? metricsProp = resType.GetProperty("Metrics");

                var mapped = new ComplexityResult();

                if (overallProp != null)
                {
                    // The score is stored as text; a numeric 3.5 becomes "3.5" in the current
                    // culture's format (e.g. "3,5" under a comma-decimal culture), and a missing
                    // or null value becomes an empty string.
                    mapped.OverallScore = overallProp.GetValue(result)?.ToString() ?? "";
                }

                if (metricsProp != null)
                {
                    var value = metricsProp.GetValue(result);
                    if (value is System.Collections.IEnumerable metricsEnum)
                    {
                        // Each metric is mapped independently; a null element in the collection
                        // throws NullReferenceException on GetType, which is not caught below and
                        // escapes as-is.
                        foreach (var m in metricsEnum)
                        {
                            // Attempt to find "Name" and "Value" properties via reflection.
                            PropertyInfo? nameProp = m.GetType().GetProperty("Name") ?? m.GetType().GetProperty("Metric");
                            PropertyInfo? valueProp = m.GetType().GetProperty("Value");
                            // When neither "Name" nor "Metric" exists, or its value is null, the
                            // element's own ToString is used, so a plain string collection yields
                            // one metric per string with an empty value.
                            string name = nameProp?.GetValue(m)?.ToString() ?? m.ToString();
                            string val = valueProp?.GetValue(m)?.ToString() ?? "";
                            mapped.Metrics.Add(new ComplexityMetric { Name = name, Value = val });
                        }
                    }
                }

                return mapped;
            }
            catch (TargetInvocationException tie) when (tie.InnerException != null)
            {
                // Re-throw inner exception with clearer message.
                throw new InvalidOperationException("Capture engine threw an error: " + tie.InnerException.Message, tie.InnerException);
            }
        }
    }
}
