/*
 * Two xUnit tests. The first builds a JSON array of 250 file entries, parses it with JsonReader,
 * registers the list with CMyFileFinder and reads it back in pages by handle. The second checks
 * how AuthResult reads the redirect query string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Live.Serialization;
using Xunit;

namespace LiveConnectDesktopSample.Tests
{
    public class RuleTests
    {
        [Fact]
        public void FileFinder_PagesThroughABatch_AndRefusesAnUnknownHandle()
        {
            StringBuilder json = new StringBuilder("[");
            // With 250 entries and a page size of 100, four calls yield 100, 100, 50 and then 0,
            // so GetItem must keep a read position for each handle between calls.
            for (int i = 0; i < 250; i++)
                json.Append(i == 0 ? "" : ",").Append("{\"id\":\"file." + i + "\",\"name\":\"f" + i + "\",\"type\":\"file\",\"size\":1,\"created_time\":\"2026-01-31T08:30:00+0000\",\"client_updated_time\":\"2026-01-31T08:30:00+0000\"}");
            CMyFileFinder finder = new CMyFileFinder();
            int iHandle = finder.AddItem((List<object>)new JsonReader(json + "]").ReadValue());
            List<int> pages = new List<int>();
            for (int i = 0; i < 4; i++)
            {
                List<object> page = new List<object>();
                // GetItem returns 0 even for the final, empty page.
                Assert.Equal(0, finder.GetItem(iHandle, page, 100));
                pages.Add(page.Count);
            }
            Assert.Equal(new List<int> { 100, 100, 50, 0 }, pages);
            // A handle not returned by AddItem makes GetItem return -1.
            Assert.Equal(-1, finder.GetItem(iHandle + 1, new List<object>(), 100));
        }

        [Fact]
        public void AuthResult_ReadsTheCode_OrTheErrorWithItsDescriptionUnescaped()
        {
            Assert.Equal("abc", new AuthResult(new Uri("http://localhost:5/?code=abc")).AuthorizeCode);
            // The %20 sequences in error_description should come back as spaces.
            AuthResult error = new AuthResult(new Uri("http://localhost:5/?error=access_denied&error_description=user%20said%20no"));
            Assert.Null(error.AuthorizeCode);
            Assert.Equal("access_denied", error.ErrorCode);
            Assert.Equal("user said no", error.ErrorDescription);
        }
    }
}
