using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace MELDEMEX.Core
{
    public class LogMessage
    {
        public String status { get; set; }
        public FontStyle style { get; set; }
        public Color color { get; set; }
        public Boolean newLine { get; set; }
        public TextPosition position { get; set; }

        /// <summary>
        /// Constructor for various standard formatted messages. 
        /// </summary>
        public LogMessage(String _status,
            FontStyle _style = FontStyle.Regular,
            Color _color = new Color(),
            Boolean _newLine = true,
            TextPosition _position = TextPosition.Left)
        {
            // Set default color
            if (_color == Color.Empty)
                _color = Color.Black;

            status = _status;
            style = _style;
            // Color cannot be a constant default, so new Color(), which is Color.Empty, means "not
            // given" and was replaced with Black above.
            color = _color;
            newLine = _newLine;
            position = _position;
        }

        /// <summary>
        /// Constructor to convert ArrayList data type. Main purpose is to
        /// allow Actions access to the full parameter list without having
        /// to know how to handle all the optional parameters
        /// </summary>
        /// <param name="list">Optional Parameters</param>
        public LogMessage(ArrayList list)
        {
            // First parameter will always be the string
            status = (String)list[0];

            // Set the parameter defaults
            style = FontStyle.Regular;
            // An explicit Color.Empty in the list is kept as given, unlike in the other
            // constructor.
            color = Color.Black;
            newLine = true;
            position = TextPosition.Left;

            // Trailing entries are optional, and missing ones keep the defaults above. Each entry
            // must be the exact boxed type or the cast throws. An empty list throws at list[0].
            if (list.Count >= 2)
                style = (FontStyle)list[1];
            if (list.Count >= 3)
                color = (Color)list[2];
            if (list.Count >= 4)
                newLine = (Boolean)list[3];
            if (list.Count >= 5)
                position = (TextPosition)list[4];
        }

        /// <summary>
        /// Rewrites status in place, so each call aligns again and appends another line break.
        /// </summary>
        public void FormatMessage(RichTextBox rtb)
        {
            // Align status if necessary
            switch (position)
            {
                case TextPosition.Left: status = RichTextLogger.Align_Left(status, rtb, style, false);
                    break;
                case TextPosition.Center: status = RichTextLogger.Align_Center(status, rtb, style, false);
                    break;
                case TextPosition.Right: status = RichTextLogger.Align_Right(status, rtb, style, false);
                    break;
                // The NewLine_ positions use the same aligners with the final flag set to true.
                case TextPosition.NewLine_Left: status = RichTextLogger.Align_Left(status, rtb, style, true);
                    break;
                case TextPosition.NewLine_Center: status = RichTextLogger.Align_Center(status, rtb, style, true);
                    break;
                case TextPosition.NewLine_Right: status = RichTextLogger.Align_Right(status, rtb, style, true);
                    break;
            }

            // The line break is added after alignment. A position that matches no case is left
            // unaligned.
            status = status + (newLine ? Environment.NewLine : "");
        }
    }
}
