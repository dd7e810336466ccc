/*
 * Extends PoseData with an optional rotation order, written to JSON under rphOrder as the enum
 * name and left out when null. Constructors that take an order default it to ZXY, while the
 * parameterless and point-only constructors leave it null.
 */
using GarviTor.Spatial.DataStructures;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace GarviTor.Spatial.DataStructures
{
    public class PoseWithOrder : PoseData
    {
        public enum RPHOrder { XYZ, XZY, YXZ, YZX, ZXY, ZYX }

        [JsonProperty(PropertyName = "rphOrder", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public RPHOrder? RphOrder { get; set; }

        private const RPHOrder s_DefaultRPHOrder = RPHOrder.ZXY;

        public PoseWithOrder() : base() { }
        
        public PoseWithOrder(PoseData pose, RPHOrder order = s_DefaultRPHOrder) : base(pose)
        {
            RphOrder = order;
        }

        /// <summary>
        /// Reads RphOrder.Value, so copying a pose whose order is null throws
        /// InvalidOperationException.
        /// </summary>
        public PoseWithOrder(PoseWithOrder other) : this(other, other.RphOrder.Value) { }

        public PoseWithOrder(DiagnosticsUserEvent userEvent, RPHOrder order = s_DefaultRPHOrder) : this(new PoseData(userEvent), order) { }

        public PoseWithOrder(GeoXYZDataPoint xyzPoint) : base(xyzPoint) { }

        public PoseWithOrder(XYZRPHPoint xYZRPHPoint, bool setQuaternions = false, RPHOrder? order = s_DefaultRPHOrder) : base (xYZRPHPoint, setQuaternions)
        {
            RphOrder = order;
        }
    }
}
