/*
 * Checks how AceUtil reads semicolon-ended KEY=VALUE text into pairs and how it maps device family
 * names.
 */
using Ixdalin.Ace.Queries.Utils;
using System.Collections.Generic;
using Xunit;

namespace Ixdalin.Ace.Queries.Tests
{
    public class AceUtilTests
    {
        [Fact]
        public void TryParseDfs_ReadsPairs()
        {
            // An empty value is kept as an empty string, and a trailing semicolon after the last
            // pair is accepted.
            Assert.True(AceUtil.TryParseDfs("IP=10.0.0.1;NAME=;", out var pairs));
            Assert.Equal(new[] { new KeyValuePair<string, string>("IP", "10.0.0.1"), new KeyValuePair<string, string>("NAME", "") }, pairs);

            // Empty text is a success with no pairs, not a failure.
            Assert.True(AceUtil.TryParseDfs("", out pairs));
            Assert.Empty(pairs);
        }

        /// <summary>
        /// A pair without an equals sign or without a key fails the whole text, and the out value
        /// is null, not the pairs read before the error.
        /// </summary>
        [Theory]
        [InlineData("IP=1;PORT")]
        [InlineData("=1")]
        public void TryParseDfs_RejectsMalformedText(string text)
        {
            Assert.False(AceUtil.TryParseDfs(text, out var pairs));
            Assert.Null(pairs);
        }

        [Fact]
        public void ToAccessDeviceFamily_MapsAceFamilies()
        {
            // MAC gets a qualified family name, while BSGUARDTOUR comes back exactly as given.
            Assert.Equal("DeviceFamilies.MainAccessController", AceUtil.ToAccessDeviceFamily("MAC"));
            Assert.Equal("BSGUARDTOUR", AceUtil.ToAccessDeviceFamily("BSGUARDTOUR"));
        }
    }
}
