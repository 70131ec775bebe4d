using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MELDEMEX.Core
{
    /// <summary>
    /// Centralized logging facility
    /// </summary>
    public class RichTextLogger
    {
        /// <summary>
        /// Static, so all logger instances share one layout width and font; they must be set before
        /// any measuring method runs.
        /// </summary>
        public static int Width { get; set; }
        public static Font Font { get; set; }
        private readonly BackgroundWorker _bw;

        public RichTextLogger(BackgroundWorker bw)
        {
            _bw = bw;
        }

        /// <summary>
        /// output a full-width banner
        /// </summary>
        public void Banner(string text)
        {
            Info(CreateBanner(text));
        }

        /// <summary>
        /// output a horizontal rule
        /// </summary>
        public void Separator()
        {
            Info(CreateSeparator());
        }

        /// <summary>
        /// output a bolded statement in black letters
        /// </summary>
        public void Bold(string text, bool NewLineAfter = true, TextPosition position = TextPosition.Left)
        {
            // Progress -1 marks a log message; the handler on the UI thread renders it, so the
            // logger can be called from the worker.
            _bw.ReportProgress(-1, new LogMessage(text, FontStyle.Bold, Color.Black, true, TextPosition.Left) { newLine = NewLineAfter, position = position });
        }

        /// <summary>
        /// output an general statement in the default style
        /// </summary>
        public void Info(string text, bool NewLineAfter = true, TextPosition position = TextPosition.Left)
        {
            _bw.ReportProgress(-1, new LogMessage(text, new FontStyle(), new Color(), true, TextPosition.Left) { newLine = NewLineAfter, position = position });
        }

        /// <summary>
        /// output a warning statement in orange letters
        /// </summary>
        public void Warn(string text, bool NewLineAfter = true, TextPosition position = TextPosition.Right)
        {
            _bw.ReportProgress(-1, new LogMessage(text, FontStyle.Bold, Color.Orange, NewLineAfter, position));
        }

        /// <summary>
        /// output a success statement in green letters
        /// </summary>
        public void Success(string text, bool NewLineAfter = true, TextPosition position = TextPosition.Right)
        {
            _bw.ReportProgress(-1, new LogMessage(text, FontStyle.Bold, Color.Green, NewLineAfter, position));
        }

        /// <summary>
        /// output an error statement in red letters
        /// </summary>
        public void Error(string text, bool NewLineAfter = true, TextPosition position = TextPosition.Right)
        {
            _bw.ReportProgress(-1, new LogMessage(text, FontStyle.Bold, Color.Red, NewLineAfter, position));
        }

        /// <summary>
        /// output an custom styled string in a specified color
        /// </summary>
        public void Custom(ArrayList parameters)
        {
            _bw.ReportProgress(-1, new LogMessage(parameters));
        }

        /// <summary>
        /// pad text to the given width
        /// </summary>
        public static string TabOver(string stringToPad, int size)
        {
            //add text until we've reached the desired length
            // Measured with a closing mark, so trailing spaces count also where the renderer
            // leaves them out of the width (Mono); without it the loop never ends there.
            Size desired = TextRenderer.MeasureText(stringToPad + "|", Font);
            // Pads with spaces until the rendered width reaches size pixels, then adds a tab.
            while (desired.Width < size)
            {
                stringToPad += " ";
                desired = TextRenderer.MeasureText(stringToPad + "|", Font);
            }

            return stringToPad + "\t";
        }

        /// <summary>
        /// build a horizontal rule
        /// </summary>
        public static string CreateSeparator()
        {
            string text = "";

            System.Drawing.Size currentSize = TextRenderer.MeasureText(text, Font);

            //fill with dashes
            while (currentSize.Width < Width - 20)
            {
                text += "-";
                currentSize = TextRenderer.MeasureText(text, Font);
            }

            //return built line
            return text + Environment.NewLine;
        }

        /// <summary>
        /// build a box-style header
        /// </summary>
        public static string CreateBanner(string text)
        {
            //fill line width with equals signs
            Size currentSize = TextRenderer.MeasureText(text, Font);

            // Adds a sign on both sides per pass, so width grows by two; the check below adds one
            // more if still 25 px short.
            while (currentSize.Width < Width - 35)
            {
                text = "=" + text + "=";
                currentSize = TextRenderer.MeasureText(text, Font);
            }

            //add another if we're 1 under
            if (currentSize.Width < Width-25)
            {
                text += "=";
            }

            return text + Environment.NewLine;
        }

        /// <summary>
        /// align right
        /// </summary>
        public static string Align_Right(string text, RichTextBox rtb, FontStyle style, bool newLine = false)
        {
            //get style
            Font font = new Font(rtb.Font, style);

            string output = text;

            //get current space consumed by the passed argument
            Size currentSize = TextRenderer.MeasureText(output, font);

            //get the amount of width our font uses up
            Size spaceSize = TextRenderer.MeasureText(" ", font);

            //digest the max rich text box size into something we can add it to
            //NOTE: -10 fits the max string to be smaller than the actual rtb width
            int width = Width - spaceSize.Width - 10;

            //NOTE: do when lines are greater than zero.
            if (rtb.Lines.Length > 0 && !string.IsNullOrEmpty(rtb.Lines[rtb.Lines.Length-1]))
            {
                //get the style used so far
                rtb.SelectionStart = rtb.Text.Length-1;
                Size lineSize = TextRenderer.MeasureText(rtb.Lines[rtb.Lines.Length-1], rtb.SelectionFont);

                //check to see if we're close to the end of the line (calculated)
                if (lineSize.Width + currentSize.Width < width && !newLine)
                {
                    //calculate the new max size, the space we have left
                    width = width - lineSize.Width;
                }
                else
                {
                    //still add text, but past the point of the current lines width.
                    newLine = true;
                }
            }

            while (currentSize.Width < width)
            {
                output = " " + output;
                currentSize = MeasureLines(output, font);
            }

            font.Dispose();
            //check to add new line at a specified position
            return (newLine ? Environment.NewLine : "") + output;
        }

        /// <summary>
        /// align center
        /// </summary>
        public static string Align_Center(string text, RichTextBox rtb, FontStyle style, bool newLine = false)
        {
            //get style
            Font font = new Font(rtb.Font, style);

            Size currentSize = TextRenderer.MeasureText(text, font);

            Size chunkSize = TextRenderer.MeasureText(text, font);

            Size spaceSize = TextRenderer.MeasureText(" ", font);

            // Target is half of (Width minus a space plus text width), so the text's centre sits
            // near Width/2; e.g. Width 600, space 4, text 100 gives 348.
            int width = (Width - spaceSize.Width + chunkSize.Width) / 2;

            //NOTE: do when lines are greater than zero.
            if (rtb.Lines.Length > 0 && !string.IsNullOrEmpty(rtb.Lines[rtb.Lines.Length-1]))
            {
                //get the style used so far
                rtb.SelectionStart = rtb.Text.Length-1;
                Size lineSize = TextRenderer.MeasureText(rtb.Lines[rtb.Lines.Length - 1], rtb.SelectionFont);

                //check to see if we're close to the end of the line (calculated)
                if (lineSize.Width + currentSize.Width < width && !newLine)
                {
                    //calculate the new max size, the space we have left
                    width = width - lineSize.Width;
                }
                else
                {
                    //still add text, but past the point of the current lines width.
                    newLine = true;
                }
            }

            while (currentSize.Width < width)
            {
                text = " " + text;
                currentSize = MeasureLines(text, font);
            }

            font.Dispose();
            return (newLine ? Environment.NewLine : "") + text;
        }

        /// <summary>
        /// Measures each line with a closing mark, so a line of spaces alone (a text that starts
        /// with a line break) counts also where the renderer leaves trailing spaces out of the
        /// width (Mono); without it the padding loops above never end there.
        /// </summary>
        private static Size MeasureLines(string text, Font font)
        {
            return TextRenderer.MeasureText(text.Replace(Environment.NewLine, "|" + Environment.NewLine), font);
        }

        /// <summary>
        /// align left
        /// </summary>
        public static string Align_Left(string text, RichTextBox rtb, FontStyle style, bool newLine = false)
        {
            return (newLine ? Environment.NewLine : "") + text;
        }
    }
}
