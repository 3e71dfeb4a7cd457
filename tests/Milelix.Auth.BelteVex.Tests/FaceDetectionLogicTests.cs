using System;
using Milelix.Auth.BelteVex.FaceDetection;
using Xunit;

namespace Milelix.Auth.BelteVex.Tests
{
    public class FaceDetectionLogicTests
    {
        private static readonly TimeSpan Leave = TimeSpan.FromSeconds(FaceDetectionLogic.leave_time_threshold);
        private static readonly TimeSpan Peep = TimeSpan.FromSeconds(FaceDetectionLogic.peep_time_threshold);

        [Fact]
        public void AbsenceLongerThanTheThresholdRaisesLeavingOncePerAbsence()
        {
            var logic = new FaceDetectionLogic();
            var leaving = 0;
            logic.LeavingDetectionEvent += _ => leaving++;
            var start = DateTimeOffset.Now;

            logic.Judge(false, false, start);
            logic.Judge(false, false, start + Leave - TimeSpan.FromSeconds(1));
            Assert.Equal(0, leaving);
            logic.Judge(false, false, start + Leave);
            logic.Judge(false, false, start + Leave * 3);
            Assert.Equal(1, leaving);

            logic.Judge(true, false, start + Leave * 4);
            logic.Judge(false, false, start + Leave * 5);
            logic.Judge(false, false, start + Leave * 6);
            Assert.Equal(2, leaving);
        }

        [Fact]
        public void PeepingLongerThanTheThresholdRaisesPeepingUnlessPaused()
        {
            var logic = new FaceDetectionLogic();
            var peeping = 0;
            logic.PeepingDetectionEvent += _ => peeping++;
            var start = DateTimeOffset.Now;

            logic.Judge(true, true, start);
            logic.Judge(true, true, start + Peep - TimeSpan.FromSeconds(1));
            Assert.Equal(0, peeping);
            logic.Judge(true, true, start + Peep);
            Assert.Equal(1, peeping);

            logic.PausePeepingDetectionEvent();
            var paused = DateTimeOffset.Now;
            logic.Judge(true, true, paused + TimeSpan.FromSeconds(1));
            logic.Judge(true, true, paused + TimeSpan.FromSeconds(1) + Peep);
            Assert.Equal(1, peeping);

            var resumed = paused + FaceDetectionLogic.PeepingPauseSpan + TimeSpan.FromSeconds(1);
            logic.Judge(true, true, resumed);
            logic.Judge(true, true, resumed + Peep);
            Assert.Equal(2, peeping);
        }
    }
}
