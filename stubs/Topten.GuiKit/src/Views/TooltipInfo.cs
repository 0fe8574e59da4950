// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>A tooltip: title and description, resolved against the view it is shown for.</summary>
    public class TooltipInfo
    {
        public TooltipInfo(string title, string description)
        {
            Title = title;
            Description = description;
        }

        public string Title { get; set; }
        public string Description { get; set; }

        /// <summary>The tooltip as shown for a view (the base fills ${name} placeholders from the view).</summary>
        public virtual TooltipInfo Resolve(View view)
        {
            return new TooltipInfo(Fill(Title, view), Fill(Description, view));
        }

        static string Fill(string text, View view)
        {
            if (text == null || view == null)
                return text;
            var sb = new System.Text.StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                int open = text.IndexOf("${", i);
                int close = open < 0 ? -1 : text.IndexOf('}', open);
                if (open < 0 || close < 0)
                {
                    sb.Append(text, i, text.Length - i);
                    break;
                }
                sb.Append(text, i, open - i);
                var name = text.Substring(open + 2, close - open - 2);
                sb.Append(view.GetTooltipPlaceholder(name) ?? text.Substring(open, close - open + 1));
                i = close + 1;
            }
            return sb.ToString();
        }
    }
}
