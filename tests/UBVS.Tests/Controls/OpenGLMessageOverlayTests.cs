/*
 * Checks that the overlay gives each message its own line, so three messages with one repeat get
 * the same box height as three distinct messages.
 */
using UBVS.Controls;
using Xunit;

namespace UBVS.Tests.Controls
{
    public class OpenGLMessageOverlayTests
    {
        [Fact]
        public void ARepeatedMessageTakesItsOwnPlaceInTheBox()
        {
            var repeated = new OpenGLMessageOverlay { Messages = new[] { "a", "a", "b" } };
            var distinct = new OpenGLMessageOverlay { Messages = new[] { "a", "b", "c" } };

            Assert.Equal(distinct.TextArea.Height, repeated.TextArea.Height);
        }
    }
}
