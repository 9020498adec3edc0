using RavenFlight;
using UnityEngine;
using Xunit;

namespace RavenFlight.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Rides()
        {
            World.Start();
            RavenMount raven = World.Mount(new Vector3(0f, 2f, 4f));
            Assert.Equal(RavenMount.Seat.Pilot, raven.LocalSeat);
            Assert.Empty(StandIn.Errors);
        }
    }
}
