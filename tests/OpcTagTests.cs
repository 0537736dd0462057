using System.Linq;
using TORNERIA.Base;
using TORNERIA.OPC;
using Xunit;

namespace TORNERIA.Tests
{
    public class OpcTagTests
    {
        [Fact]
        public void GenerateTagsWalksTheArrayRowMajorFromTheStartElement()
        {
            var driver = new DriverOPC();
            var tags = driver.GenerateTags("Prog.Arr[1][2]", 3, LsDataType.twosComplement0, "SINT[3,4]").ToArray();
            Assert.Equal(new[] { "Prog.Arr[1][2]", "Prog.Arr[1][3]", "Prog.Arr[2][0]" }, tags);
        }
    }
}
