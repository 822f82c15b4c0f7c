/*
 * Stand-in for the NestedHtmlWriter library, which no package registry serves. Only the members
 * the web admin calls are here. Each element writes its start tag when made; attributes may follow
 * until the first text or child closes the start tag, and Dispose writes the end tag.
 */
using System;
using System.IO;
using System.Net;

namespace NestedHtmlWriter
{
	public class NhElement : IDisposable
	{
		protected readonly TextWriter writer;
		private readonly string tag;
		private bool startTagOpen = true;

		protected NhElement(string tag, TextWriter writer, NhElement parent)
		{
			this.tag = tag;
			this.writer = writer;
			if (parent != null) parent.CloseStartTag();
			writer.Write("<" + tag);
		}

		protected void CloseStartTag()
		{
			if (!startTagOpen) return;
			writer.Write(">");
			startTagOpen = false;
		}

		public void WriteAttribute(string name, string value)
		{
			if (!startTagOpen) throw new InvalidOperationException("attribute after content of <" + tag + ">");
			writer.Write(" " + name + "=\"" + WebUtility.HtmlEncode(value) + "\"");
		}

		public void WriteClassAttr(string className)
		{
			WriteAttribute("class", className);
		}

		public void WriteText(string text)
		{
			CloseStartTag();
			writer.Write(WebUtility.HtmlEncode(text));
		}

		public void WriteAText(string href, string text)
		{
			CloseStartTag();
			writer.Write("<a href=\"" + WebUtility.HtmlEncode(href) + "\">" + WebUtility.HtmlEncode(text) + "</a>");
		}

		public void Dispose()
		{
			CloseStartTag();
			writer.WriteLine("</" + tag + ">");
		}
	}

	public class NhFlow : NhElement
	{
		protected NhFlow(string tag, TextWriter writer, NhElement parent) : base(tag, writer, parent) { }
		public NhSpan CreateSpan() { return new NhSpan(writer, this); }
		public NhP CreateP() { return new NhP(writer, this); }
	}

	public class NhHx : NhFlow { public NhHx(int level, TextWriter writer, NhElement parent) : base("h" + level, writer, parent) { } }
	public class NhP : NhFlow { public NhP(TextWriter writer, NhElement parent) : base("p", writer, parent) { } }
	public class NhSpan : NhFlow { public NhSpan(TextWriter writer, NhElement parent) : base("span", writer, parent) { } }
	public class NhLi : NhFlow { public NhLi(TextWriter writer, NhElement parent) : base("li", writer, parent) { } }
	public class NhCaption : NhFlow { public NhCaption(TextWriter writer, NhElement parent) : base("caption", writer, parent) { } }
	public class NhThInline : NhFlow { public NhThInline(TextWriter writer, NhElement parent) : base("th", writer, parent) { } }
	public class NhTdInline : NhFlow { public NhTdInline(TextWriter writer, NhElement parent) : base("td", writer, parent) { } }
	public class NhTdBlock : NhFlow { public NhTdBlock(TextWriter writer, NhElement parent) : base("td", writer, parent) { } }

	public class NhUl : NhElement
	{
		public NhUl(TextWriter writer, NhElement parent) : base("ul", writer, parent) { }
		public NhLi CreateLi() { return new NhLi(writer, this); }
	}

	public class NhTable : NhElement
	{
		public NhTable(TextWriter writer, NhElement parent) : base("table", writer, parent) { }
		public NhCaption CreateCaption() { return new NhCaption(writer, this); }
		public NhTr CreateTr() { return new NhTr(writer, this); }
	}

	public class NhTr : NhElement
	{
		public NhTr(TextWriter writer, NhElement parent) : base("tr", writer, parent) { }
		public NhThInline CreateThInline() { return new NhThInline(writer, this); }
		public NhTdInline CreateTdInline() { return new NhTdInline(writer, this); }
		public NhTdBlock CreateTdBlock() { return new NhTdBlock(writer, this); }
	}
}
