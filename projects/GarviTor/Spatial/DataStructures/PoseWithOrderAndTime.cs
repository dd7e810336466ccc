/*
 * Adds a timestamp, serialized as time, to a pose that carries its rotation order.
 */
using Newtonsoft.Json;

namespace GarviTor.Spatial.DataStructures
{
    public class PoseWithOrderAndTime : PoseWithOrder
    {
        [JsonProperty(PropertyName = "time")]
        public double Time { get; set; }

        public PoseWithOrderAndTime() : base() { }
        
        public PoseWithOrderAndTime(PoseData pose, RPHOrder order, double time) : base(pose, order)
        {
            Time = time;
        }

        public PoseWithOrderAndTime(PoseWithOrder poseAndOrder, double time) : base(poseAndOrder)
        {
            Time = time;
        }

        /// <summary>
        /// Builds the pose with the default ZXY order, which the copy constructor needs to be
        /// non-null, then takes the event's own time.
        /// </summary>
        public PoseWithOrderAndTime(DiagnosticsUserEvent userEvent) : this(new PoseWithOrder(userEvent), userEvent.Time) { }
    }
}
