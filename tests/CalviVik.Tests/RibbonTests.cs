/*
 * Checks that the compose-window ribbon XML wires the new-mail tab's button to encryption and the
 * read-mail tab's button to decryption, and that every handler is a public Connect method taking
 * one IRibbonControl.
 */
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Xunit;

namespace CalviVik.Tests
{
    public class RibbonTests
    {
        [Fact]
        public void EachTabsButtonCallsAPublicClickMethodOfConnect()
        {
            var ui = XDocument.Parse(new Connect().GetCustomUI("Microsoft.Outlook.Mail.Compose"));
            // Keys each button by its grandparent's idMso, which is its tab, reached through a
            // group.
            var actions = ui.Descendants().Where(e => e.Name.LocalName == "button")
                .ToDictionary(b => (string)b.Parent.Parent.Attribute("idMso"), b => (string)b.Attribute("onAction"));

            Assert.Equal("OnEncryptClick", actions["TabNewMailMessage"]);
            Assert.Equal("OnDecryptClick", actions["TabReadMailMessage"]);
            foreach (var name in actions.Values)
                Assert.Equal(new[] { typeof(IRibbonControl) },
                             typeof(Connect).GetMethod(name).GetParameters().Select(p => p.ParameterType));
        }
    }
}
