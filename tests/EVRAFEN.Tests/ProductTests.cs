using System;
using System.Threading;
using Xunit;

namespace EVRAFEN.Tests
{
    public class ProductTests
    {
        [Fact]
        public void Get_Version_ReturnsTheDevicesVersionAndHandsTheAnswerToCommandHandler()
        {
            using (DeviceLink link = new DeviceLink(true))
            {
                Product product = new Product();
                ManualResetEvent handled = new ManualResetEvent(false);
                Byte[] answer = null;
                product.CommandHandler = packet =>
                {
                    answer = packet;
                    handled.Set();
                };
                Assert.True(product.Open(link.Port, 115200));

                string version;
                Assert.True(product.Get_Version(out version));
                Assert.Equal("2.05", version);
                // The handler may run on another thread after Get_Version returns, so the test
                // waits up to a second before reading answer.
                Assert.True(handled.WaitOne(1000));
                Assert.Equal(0x01, answer[0]);
                product.Close();
            }
        }

        [Fact]
        public void Get_Product_Id_ReturnsTheDevicesIdThatCrossesTheLinkEscaped()
        {
            using (DeviceLink link = new DeviceLink(true))
            {
                Product product = new Product();
                Assert.True(product.Open(link.Port, 115200));

                UInt16 productId;
                Assert.True(product.Get_Product_Id(out productId));
                Assert.Equal(529, productId);
                product.Close();
            }
        }

        [Fact]
        public void Get_Version_ReturnsFalseAfterItsTimeoutWhenNoDeviceAnswers()
        {
            using (DeviceLink link = new DeviceLink(false))
            {
                Product product = new Product();
                Assert.True(product.Open(link.Port, 115200));

                string version;
                Assert.False(product.Get_Version(out version));
                product.Close();
            }
        }
    }
}
