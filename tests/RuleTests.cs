/*
 * xUnit checks of three helpers: timestamp text from nanosecond counts, partition end-bin time and
 * progress, and address validation on the form. Each test builds its own objects, so no state is
 * shared.
 */
using WSDA_Data_Downloader;
using Xunit;

namespace DataDownloader.Tests
{
    /// <summary>
    /// The rules that the download rests on: timestamps, partition progress and end, addresses.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void TimestampsKeepTheirWholeSecondsAndNanoseconds()
        {
            DataCollector collector = new DataCollector(null, null);
            Assert.Equal("01/01/70 00:00:00.999600000", collector.BuildTimestampString(999600000));
            // 1500000000123 ns is 1500 s plus 123 ns, which gives 00:25:00 with the nanoseconds
            // kept.
            Assert.Equal("01/01/70 00:25:00.000000123", collector.BuildTimestampString(1500000000123));
        }

        [Fact]
        public void PartitionProgressAndEndBinTime()
        {
            Partition part = new Partition(new Channel("a"));
            part.startTime = 1000;
            part.endTime = 3001;
            Assert.Equal(4, part.FindEndBinTime());
            part.UpdateProgress(2000);
            // Precision 1 compares after rounding to one decimal place, so a value near 50 passes.
            Assert.Equal(50.0, part.progress, 1);

            // With no span between start and end, the test expects full progress.
            part.endTime = part.startTime;
            part.UpdateProgress(1000);
            Assert.Equal(100.0, part.progress);

            part.ResetPartitionInfo();
            Assert.Equal(0.0, part.progress);
            // Reset clears progress but keeps startTime.
            Assert.Equal(1000, part.startTime);
        }

        [Fact]
        public void AddressesMustBeWhole()
        {
            using (DataDownloaderForm form = new DataDownloaderForm())
            {
                Assert.True(form.validateIP("127.0.0.1"));
                Assert.True(form.validateIP("::1"));
                Assert.False(form.validateIP(""));
            }
        }
    }
}
