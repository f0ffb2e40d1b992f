/*
 * Pins the English wording of the sizes, durations and download progress line shown on screen.
 */
using System;
using Xunit;

namespace CyneRex.WebSetup.Tests
{
    // The sizes and times that the progress and result screens show.
    public sealed class TextTests
    {
        [Fact]
        public void SizesAndDurationsReadAsTheScreensShowThem()
        {
            // Sizes under 10 keep one decimal and larger ones keep none; 1000 MB shows as 1.0 GB
            // (1000/1024 ≈ 0.98, rounded). Durations round up, so 0.4 s gives 1 s and 61 s gives 2
            // min.
            S.UseLocale("en");
            Assert.Equal("5.0 MB", S.Size(5L << 20));
            Assert.Equal("12 MB", S.Size(12L << 20));
            Assert.Equal("1.0 GB", S.Size(1000L << 20));
            Assert.Equal("1.5 GB", S.Size(1536L << 20));
            Assert.Equal("20 GB", S.Size(20L << 30));
            Assert.Equal("1 s", S.Duration(TimeSpan.FromSeconds(0.4)));
            Assert.Equal("2 min", S.Duration(TimeSpan.FromSeconds(61)));
            Assert.Equal("1 h 30 min", S.Duration(TimeSpan.FromMinutes(90)));
            Assert.Equal("Downloaded 1.0 MB of 2.0 MB", S.TotalProgress(S.Size(1L << 20), S.Size(2L << 20), null, null));
        }
    }
}
