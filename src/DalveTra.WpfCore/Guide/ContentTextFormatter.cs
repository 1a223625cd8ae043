using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DalveTra.WpfCore.Guide;

internal static class ContentTextFormatter
{
    internal static object FormatMarkupString(object contents)
    {
        // Non-string content such as an existing UIElement passes through unchanged.
        if (contents is not string contentsString)
        {
            return contents;
        }

        // If there is a <strong></strong> in a tip (usually some weird <span></span> and the actual element(s)),
        // do not treat this as a simple string, but create a TextBlock that has the contents and also correct font weight.
        if (contentsString.Contains("<strong>") && contentsString.Contains("</strong>"))
        {
            var text = new TextBlock();
            do
            {
                var strongStart = contentsString.IndexOf("<strong>", StringComparison.InvariantCulture);
                var strongEnd = contentsString.IndexOf("</strong>", StringComparison.InvariantCulture);

                // Handle last part if there is no strong element within the string anymore.
                if (strongStart < 0 || strongEnd < 0)
                {
                    // Remaining text after the last bold pair, or the whole string if tags no
                    // longer pair, is added as normal weight.
                    text.Inlines.Add(new Run(contentsString) {FontWeight = FontWeights.Normal});
                    break;
                }

                var previousContents = contentsString[..strongStart];
                if (previousContents.Length > 0)
                {
                    text.Inlines.Add(new Run(previousContents) {FontWeight = FontWeights.Normal});
                }

                contentsString = contentsString[previousContents.Length..];
                // strongEnd is rebased onto the trimmed string. Example: "ab<strong>c</strong>"
                // gives strongStart 2, strongEnd 11, then 9 after trimming "ab".
                strongEnd -= previousContents.Length;
                // Assumes the closing tag follows the opening one; a closing tag appearing first
                // makes this slice throw.
                var strongString = contentsString[..(strongEnd + "</strong>".Length)];

                var strongContent = strongString["<strong>".Length..(strongString.Length - "</strong>".Length)];
                text.Inlines.Add(new Run(strongContent) {FontWeight = FontWeights.Bold});

                contentsString = contentsString[strongString.Length..];
            } while (contentsString.Length != 0);

            return text;
        }

        return new TextBlock {Text = contentsString, FontWeight = FontWeights.Normal};
    }
}
