/*
 * Data holders for text grouped under headings, plus name/value complexity results for display.
 * VeltavexModel keeps paragraphs under case-insensitive headings in a SectionCollection and keeps
 * text that comes before the first heading in its own list. AllParagraphs yields the sections
 * first, then the unsectioned list. Section writes are internal, so only this assembly can fill
 * the store.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TorleVex.Models
{
	public class ComplexityResult
	{
		public string OverallScore { get; set; } = ""; // e.g., "Simple (27.96%)"
		/// <summary>
		/// Get-only and observable, so bound views track added and removed metrics without the
		/// collection ever being replaced.
		/// </summary>
		public ObservableCollection<ComplexityMetric> Metrics { get; } = new ObservableCollection<ComplexityMetric>();
	}

	public class ComplexityMetric
	{
		public string Name { get; set; } = "";
		public string Value { get; set; } = "";
	}

    public class VeltavexModel
    {
        // Canonical section store
        public SectionCollection Sections { get; } = new SectionCollection();

        // Unsectioned content (paragraphs/links before the first heading)
        public List<string> UnsectionedParagraphs { get; } = new List<string>();

        public IEnumerable<string> AllParagraphs()
        {
            foreach (var kv in Sections.GetAllSections())
                foreach (var p in kv.Value)
                    yield return p;
            foreach (var p in UnsectionedParagraphs)
                yield return p;
        }

        public bool HasSectionNamed(string name) => Sections.ContainsSectionName(name);
    }

    public class SectionCollection
    {
        /// <summary>
        /// Ignore-case keys mean "Intro" and "INTRO" share one list. Enumeration order follows
        /// Dictionary and is not guaranteed to match insertion order.
        /// </summary>
        private readonly Dictionary<string, List<string>> _sections =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        internal void TryAddHeading(string heading)
        {
            if (!_sections.ContainsKey(heading))
                _sections[heading] = new List<string>();
        }

        /// <summary>
        /// Creates the section on first use, so a paragraph can be added without an earlier
        /// TryAddHeading call.
        /// </summary>
        internal void AddToSection(string heading, string paragraph)
        {
            if (!_sections.TryGetValue(heading, out var list))
            {
                list = new List<string>();
                _sections[heading] = list;
            }
            list.Add(paragraph);
        }

        public bool ContainsSectionName(string name) => _sections.ContainsKey(name);

        /// <summary>
        /// The values are the live lists, so callers can still change their contents through the
        /// read-only interface.
        /// </summary>
        public IReadOnlyDictionary<string, List<string>> GetAllSections() => _sections;

        public IEnumerable<string> SectionNames => _sections.Keys;
    }
}
