/*
 * Tests PortHandler failure paths with no device: each handler opens /dev/ptmx, a fresh
 * pseudo-terminal where requests get no answer. The assembly attribute turns off test
 * parallelization, so these tests and the device tests never run at the same time.
 */
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telneren.Meteo.SF15.HardLib.Tests
{
    /// <summary>
    /// Error paths that need no device: /dev/ptmx opens a fresh pseudo-terminal that nobody reads.
    /// </summary>
    public class PortHandlerErrorTests
    {
        private static PortHandler Unanswered()
        {
            PortHandler handler = new PortHandler();
            handler.PortName = "/dev/ptmx";
            return handler;
        }

        [Fact]
        public void NoAnswerThrowsRequestFiledAfterTimeout()
        {
            using (PortHandler handler = Unanswered())
            {
                DateTime start = DateTime.Now;
                RequestFiledException e = Assert.Throws<RequestFiledException>(() => handler.GetThermometersReading());
                Assert.Equal("Нет ответа от устройства.", e.Message);
                // Expects the call to wait at least about two seconds before throwing, and no more
                // than ten.
                Assert.InRange((DateTime.Now - start).TotalSeconds, 1.9, 10);
            }
        }

        [Fact]
        public void WrongArgumentSizesThrowBadPacket()
        {
            using (PortHandler handler = Unanswered())
            {
                // A nine-digit device number and nine corrections instead of ten both throw
                // BadPacketException.
                BadPacketException e = Assert.Throws<BadPacketException>(() => handler.SetDevId(DateTime.Now, "123456789"));
                Assert.Equal("Получен пакет с неправильной контрольной суммой от устройства.", e.Message);
                Assert.Throws<BadPacketException>(() => handler.SetCorrection(new double[9]));
            }
        }
    }
}
