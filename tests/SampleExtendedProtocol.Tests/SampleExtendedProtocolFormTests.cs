using System.Windows.Forms;
using SampleExtendedProtocolApplication;
using Xunit;

// the form runs on one thread at a time under Mono's Windows Forms
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SampleExtendedProtocol.Tests
{
    public class SampleExtendedProtocolFormTests
    {
        [Fact]
        public void FormOpensWithItsTitleAndIcon()
        {
            using (var form = new SampleExtendedProtocolForm())
            {
                form.Show();

                Assert.True(form.Visible);
                Assert.Equal("Sample Extended Protocol", form.Text);
                Assert.Equal(16, form.Icon.Width);
                Assert.Equal("COM Test", form.Controls.Find("COMTestButton", true)[0].Text);
            }
        }
    }
}
