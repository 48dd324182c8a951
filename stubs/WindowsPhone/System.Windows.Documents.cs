// Stand-in for the Windows Phone platform: System.Windows.Documents (text inlines).
using System;
using System.Collections.ObjectModel;

namespace System.Windows.Documents
{
    public abstract class Inline : DependencyObject
    {
    }

    public sealed class Run : Inline
    {
        public string Text { get; set; }
    }

    public sealed class LineBreak : Inline
    {
    }

    public sealed class InlineCollection : Collection<Inline>
    {
    }
}
