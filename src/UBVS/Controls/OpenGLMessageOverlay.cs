/*
 * Draws a stack of text messages into an OpenGL scene, optionally on a filled background
 * rectangle. Assigning Messages splits each text into lines, measures them with System.Drawing and
 * keeps a cache of measured entries in the same order as the messages; TextArea, the size of the
 * whole box, is computed from that cache. Overlay runs once per draw: when the OpenGL screen size
 * differs from the last size seen, it rewraps the messages to the new width and rebuilds the
 * cache, then draws the background quad and each line from top to bottom. The text drawer is
 * created on the first draw, and after FreeResources the next draw creates it again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Font = System.Drawing.Font;
using FontStyle = System.Drawing.FontStyle;

namespace UBVS.Controls
{
    public class OpenGLMessageOverlay : MeldeRix.IGraphicsResource
    {
        /// <summary>
        /// One cached entry: the source text, its lines split on line breaks, and the measured box,
        /// whose width is the widest line and whose height is the line count times lineHeight.
        /// </summary>
        class Message
        {
            public string Text { get; set; }
            public string[] Lines { get; set; }
            public Size Size { get; set; }

            public void CopyFrom(Message other)
            {
                Text = other.Text;
                // ToArray gives this entry its own array, so it shares no Lines array with the
                // entry it copies from.
                Lines = other.Lines.ToArray();
                Size = other.Size;
            }
        }

        readonly List<Message> preprocessedMessages = new List<Message>();
        readonly Color backgroundColor;
        readonly Font textFont;
        readonly float lineHeight;
        readonly float leftOffset = 3;
        readonly float topOffset = 1;
        readonly float spacingMessages;
        readonly bool horizontallyCentered;
        readonly float rightOffset;
        readonly float bottomOffset = 1;

        /// <summary>
        /// Starts at 0 by 0, so messages assigned before the first Overlay are measured without
        /// wrapping, because UpdateMessages wraps only for a nonzero size.
        /// </summary>
        Size lastOpenGlSize;
        MeldeRix.Graphics.OpenGL.OpenGLText text;
        IEnumerable<string> messages;

        protected Color TextColor { get; }
        public Size TextArea { get; private set; }

        public OpenGLMessageOverlay() : this(Colors.White, Colors.Black, false)
        {
        }

        /// <summary>
        /// Default style with a background, regular or bold text, 7 units between messages and text
        /// that is not centered. leftOffset replaces its field initializer with half the width of a
        /// "0" in the chosen font.
        /// </summary>
        public OpenGLMessageOverlay(Color backgroundColor, Color textColor, bool boldFont)
        {
            this.backgroundColor = backgroundColor;
            TextColor = textColor;
            textFont = new Font("Microsoft Sans Serif", 8.25f, boldFont ? FontStyle.Bold : FontStyle.Regular);
            lineHeight = textFont.Height + 1;
            spacingMessages = 7;
            horizontallyCentered = false;
            leftOffset = (float)MeasureString("0", textFont).Width / 2;
            topOffset = 1;
            rightOffset = 0;
            bottomOffset = 1;
        }

        /// <summary>
        /// Style for subclasses: a single centered block with no spacing between messages and a top
        /// and bottom margin of 2.
        /// </summary>
        protected OpenGLMessageOverlay(Color backgroundColor, Color textColor, Font textFont)
        {
            this.backgroundColor = backgroundColor;
            TextColor = textColor;
            this.textFont = textFont;
            lineHeight = textFont.Height + 1;
            horizontallyCentered = true;
            spacingMessages = 0;
            TextArea = new Size(0, 0);
            leftOffset = (float)MeasureString("0", textFont).Width / 2;
            topOffset = 2;
            rightOffset = 0;
            bottomOffset = 2;
        }

        public void FreeResources()
        {
            if (text != null)
            {
                text.FreeResources();
                text = null;
            }
        }

        private Message CreateMessage(string text)
        {
            string[] lines = text.Split(new[] {"\r\n", "\n"}, System.StringSplitOptions.None);
            double width = 0;
            foreach (string line in lines)
            {
                width = System.Math.Max(MeasureString(line, textFont).Width, width);
            }
            return new Message
            {
                Text = text,
                Lines = lines,
                Size = new Size(width, lineHeight * lines.Length)
            };
        }

        public IEnumerable<string> Messages
        {
            get { return messages; }
            set
            {
                // The test is by reference, so only assigning a different collection recomputes
                // the cache and TextArea.
                if (messages == value)
                    return;
                messages = value;
                UpdateMessages(lastOpenGlSize);
            }
        }

        /// <summary>
        /// Keeps the cache aligned index by index with messages. Example: cache [A, B, C] and
        /// messages [C, A]; RemoveAll drops B to give [A, C]; at i = 0, C is found at 1, inserted
        /// at 0 and its old copy removed, giving [C, A]; at i = 1, A already sits at 1;
        /// RemoveRange(2, 0) removes nothing.
        /// </summary>
        private void UpdateMessages(Size openGLSize)
        {
            if (messages != null)
            {
                preprocessedMessages.RemoveAll(x => !messages.Contains(x.Text));
                for (int i = 0; i < messages.Count(); i++)
                {
                    string message = messages.ElementAt(i);
                    // Looking from i on, a kept text moves up to i and a repeated text gets an entry
                    // of its own, so the cache follows the order and count of messages.
                    int cached = preprocessedMessages.FindIndex(i, x => x.Text.Equals(message));
                    if (cached > i)
                    {
                        preprocessedMessages.Insert(i, preprocessedMessages[cached]);
                        preprocessedMessages.RemoveAt(cached + 1);
                    }
                    else if (cached < 0)
                    {
                        // A zero dimension means no screen size is known yet, so the text is kept
                        // as given and not wrapped.
                        if (openGLSize.Width == 0 || openGLSize.Height == 0)
                        {
                            preprocessedMessages.Insert(i, CreateMessage(message));
                        }
                        else
                        {
                            preprocessedMessages.Insert(i, CreateMessage(AddNewlines(message, openGLSize)));
                        }
                    }

                }
                // Extra entries of a text that was repeated more often before are left at the end.
                preprocessedMessages.RemoveRange(messages.Count(), preprocessedMessages.Count - messages.Count());
            }
            else
            {
                preprocessedMessages.Clear();
            }

            UpdateSize();
        }

        /// <summary>
        /// Height adds spacing only between messages, not after the last one. Example: heights 14
        /// and 28 with spacing 7 give 49, plus top and bottom offsets of 1 each give 51; width is
        /// the widest message plus leftOffset and rightOffset.
        /// </summary>
        private void UpdateSize()
        {
            var size = new Size(0, 0);
            for (int i = 0; i < preprocessedMessages.Count; i++)
            {
                Message message = preprocessedMessages[i];
                size.Width = System.Math.Max(message.Size.Width, size.Width);
                size.Height += message.Size.Height;
                if (i < preprocessedMessages.Count - 1)
                    size.Height += spacingMessages;
            }
            size.Width += leftOffset + rightOffset;
            size.Height += topOffset + bottomOffset;
            TextArea = size;
        }

        /// <summary>
        /// Measuring needs a Graphics object, so a 1 by 1 bitmap is created and disposed on each
        /// call.
        /// </summary>
        private static Size MeasureString(string s, Font font)
        {
            using (var bmp = new System.Drawing.Bitmap(1, 1))
            {
                using (var graphics = System.Drawing.Graphics.FromImage(bmp))
                {
                    var size = graphics.MeasureString(s, font);
                    return new Size(size.Width, size.Height);
                }
            }
        }

        /// <summary>
        /// Greedy word wrap on single spaces: every word is followed by a space and a full line
        /// ends with a newline. The first word always starts the first line and is never broken,
        /// however wide it is.
        /// </summary>
        private string AddNewlines(string text, Size openGlScreenSize)
        {
            var words = text.Split(' ');
            var numWords = 0;
            var returnString = "";
            var currentLine = words[numWords++] + " ";
            var spaceWidth = MeasureString(" ", textFont);
            while (numWords < words.Length)
            {
                var lineWidth = MeasureString(currentLine, textFont);
                var nextWordWidth = MeasureString(words[numWords], textFont);

                // The check counts one space width on top of the trailing space already in
                // currentLine. Example at width 100: a line measuring 75, a next word of 30 and a
                // space of 10 give 115, which is more than 100, so the word goes on a new line.
                if (lineWidth.Width + nextWordWidth.Width + spaceWidth.Width > openGlScreenSize.Width)
                {
                    currentLine += "\n";
                    returnString += currentLine;
                    currentLine = "";
                }

                currentLine += words[numWords]+ " ";
                numWords++;
            }
            returnString += currentLine;

            return returnString;
        }

        /// <summary>
        /// Only lines wider than the screen are rewrapped; the rest pass through unchanged, and the
        /// rebuilt entry, with its text joined by "\n", is copied into the existing entry.
        /// </summary>
        private void AdjustMessageToScreenWidth(Message msg, Size openGlScreenSize)
        {
            var newLines = new List<string>();
            foreach (var line in msg.Lines)
            {
                if (MeasureString(line, textFont).Width > openGlScreenSize.Width)
                {
                    var addedNewlines = AddNewlines(line, openGlScreenSize).Split(new[] { "\n" }, System.StringSplitOptions.None);
                    newLines.AddRange(addedNewlines);
                }
                else
                {
                    newLines.Add(line);
                }
            }            
            var newMessage = CreateMessage(string.Join("\n", newLines));

            msg.CopyFrom(newMessage);
        }

        public virtual void Overlay(Point location)
        {
            if (preprocessedMessages.Count == 0)
                return;

            var openGLSize = MeldeRix.Graphics.OpenGL.OpenGLUtilities.GetInstance().GetScreenSize();
            // Rewrapping runs only when the screen size changes, and recording the new size
            // afterwards keeps it from running again on every draw.
            if (!lastOpenGlSize.Equals(openGLSize))
            {
                foreach (var msg in preprocessedMessages)
                {
                    AdjustMessageToScreenWidth(msg, openGLSize);
                }
                UpdateMessages(openGLSize);
                lastOpenGlSize = openGLSize;
            }
            // A transparent background skips the quad entirely, so only the text is drawn.
            if (backgroundColor != Colors.Transparent)
            {
                OpenTK.Graphics.OpenGL.GL.Color3(MeldeRix.ManagedConverters.Convert(backgroundColor));
                OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Quads);
                OpenTK.Graphics.OpenGL.GL.Vertex3(location.X + 0, location.Y + 0, 0);
                OpenTK.Graphics.OpenGL.GL.Vertex3(location.X + TextArea.Width, location.Y + 0, 0);
                OpenTK.Graphics.OpenGL.GL.Vertex3(location.X + TextArea.Width, location.Y + TextArea.Height, 0);
                OpenTK.Graphics.OpenGL.GL.Vertex3(location.X + 0, location.Y + TextArea.Height, 0);
                OpenTK.Graphics.OpenGL.GL.End();
            }

            if (text == null)
                text = new MeldeRix.Graphics.OpenGL.OpenGLText(textFont);
            OpenTK.Graphics.OpenGL.GL.Color3(MeldeRix.ManagedConverters.Convert(TextColor));
            // The first line's y sits three quarters of a line height below the top offset, and
            // each further line moves down by lineHeight, with spacingMessages added after each
            // message.
            var sty = (float)location.Y + topOffset;
            sty += lineHeight * 3f / 4;

            foreach (var message in preprocessedMessages)
            {
                foreach (var line in message.Lines)
                {
                    float stx = (float)location.X + leftOffset;
                    // Centering is per message, not per line. Example: TextArea width 100,
                    // leftOffset 3, rightOffset 0 and message width 57 move x right by (100 - 3 -
                    // 0 - 57) / 2 = 20.
                    if (horizontallyCentered)
                        stx += (float)(TextArea.Width - leftOffset - rightOffset - message.Size.Width) / 2;
                    text.Draw(new MeldeRix.Vectorf(stx, sty, 0), line);
                    sty += lineHeight;
                }
                sty += spacingMessages;
            }
        }
    }
}
