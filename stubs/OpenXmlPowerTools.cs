// Stand-in for OpenXmlPowerTools (not served by the NuGet registry here): only the members that
// Merge.MergeWordDoc calls. SimplifyMarkup removes the markup each setting names from the main
// document part and joins neighbouring runs of equal formatting, so that a "$(tag)" split over
// several runs stands in one piece of text again.
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace OpenXmlPowerTools
{
	public class SimplifyMarkupSettings
	{
		public bool RemoveBookmarks { get; set; }
		public bool RemoveComments { get; set; }
		public bool RemoveContentControls { get; set; }
		public bool RemoveFieldCodes { get; set; }
		public bool RemoveLastRenderedPageBreak { get; set; }
		public bool RemovePermissions { get; set; }
		public bool RemoveProof { get; set; }
		public bool RemoveRsidInfo { get; set; }
		public bool RemoveSmartTags { get; set; }
		public bool RemoveSoftHyphens { get; set; }
		public bool RemoveGoBackBookmark { get; set; }
		public bool RemoveWebHidden { get; set; }
		public bool RemoveMarkupForDocumentComparison { get; set; }
	}

	public static class MarkupSimplifier
	{
		static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

		public static void SimplifyMarkup(WordprocessingDocument doc, SimplifyMarkupSettings settings)
		{
			// Only the main document part is simplified here; OpenXmlPowerTools also does headers,
			// footers, footnotes and endnotes.
			MainDocumentPart part = doc.MainDocumentPart;
			XDocument xdoc;
			using (Stream s = part.GetStream())
				xdoc = XDocument.Load(s);

			void remove(params string[] names)
			{
				foreach (XElement e in xdoc.Descendants().Where(d => d.Name.Namespace == W && names.Contains(d.Name.LocalName)).ToList())
					e.Remove();
			}
			void unwrap(string name, string content)
			{
				foreach (XElement e in xdoc.Descendants(W + name).Reverse().ToList())
				{
					XElement inner = content == null ? e : e.Element(W + content) ?? e;
					e.ReplaceWith(inner.Elements().Where(c => !c.Name.LocalName.EndsWith("Pr")));
				}
			}

			// RemoveGoBackBookmark removes every bookmark here; OpenXmlPowerTools removes only the
			// _GoBack one.
			if (settings.RemoveBookmarks || settings.RemoveGoBackBookmark)
				remove("bookmarkStart", "bookmarkEnd");
			if (settings.RemoveComments)
			{
				remove("commentRangeStart", "commentRangeEnd");
				foreach (XElement r in xdoc.Descendants(W + "commentReference").Select(c => c.Parent).ToList())
					r.Remove();
			}
			if (settings.RemoveContentControls)
				unwrap("sdt", "sdtContent");
			if (settings.RemoveFieldCodes)
			{
				unwrap("fldSimple", null);
				foreach (XElement r in xdoc.Descendants(W + "r").Where(r => r.Element(W + "fldChar") != null || r.Element(W + "instrText") != null).ToList())
					r.Remove();
			}
			if (settings.RemoveLastRenderedPageBreak)
				remove("lastRenderedPageBreak");
			if (settings.RemovePermissions)
				remove("permStart", "permEnd");
			if (settings.RemoveProof)
				remove("proofErr", "noProof");
			if (settings.RemoveRsidInfo || settings.RemoveMarkupForDocumentComparison)
				foreach (XElement e in xdoc.Descendants())
					e.Attributes().Where(a => a.Name.Namespace == W && a.Name.LocalName.StartsWith("rsid")).Remove();
			if (settings.RemoveSmartTags)
				unwrap("smartTag", null);
			if (settings.RemoveSoftHyphens)
				remove("softHyphen");
			if (settings.RemoveWebHidden)
				remove("webHidden");

			// Join neighbouring text-only runs whose run properties are the same.
			foreach (XElement para in xdoc.Descendants(W + "p"))
			{
				XElement prev = null;
				foreach (XElement run in para.Elements().ToList())
				{
					bool text_only = run.Name == W + "r" && run.Elements().All(c => c.Name == W + "t" || c.Name == W + "rPr");
					if (text_only && prev != null && (string)prev.Element(W + "rPr")?.ToString() == (string)run.Element(W + "rPr")?.ToString())
					{
						XElement t = prev.Element(W + "t");
						if (t == null)
							prev.Add(t = new XElement(W + "t"));
						t.Value += string.Concat(run.Elements(W + "t").Select(x => x.Value));
						t.SetAttributeValue(XNamespace.Xml + "space", "preserve");
						run.Remove();
						continue;
					}
					prev = text_only ? run : null;
				}
			}

			using (Stream s = part.GetStream(FileMode.Create, FileAccess.Write))
				xdoc.Save(s);
		}
	}
}
