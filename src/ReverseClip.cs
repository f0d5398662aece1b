using Newtonsoft.Json;

namespace ALBELOR.AV
{
    /// <summary>
    /// Wrapper around a Clip that maps its clock in reverse.
    /// </summary>
    [JsonObject(MemberSerialization.Fields)]
    public class ReverseClip : ClipWrapper
    {
        /// <summary>
        /// Parameterless constructor for serialization.
        /// </summary>
        protected ReverseClip() {}

        public ReverseClip(Clip child)
            : base(child, 0, child.Length)
        {}

        /// <summary>
        /// The start of the child's last unit (frame or sample) of TimeBase: the last moment that
        /// still renders.
        /// </summary>
        private double Last => Length - (TimeBase.IsValid() ? TimeBase.ScaleToDouble(1) : 0);

        /// <summary>
        /// Mirrors within the span: a child clock of 0 maps to the parent end, and a child clock of
        /// Last maps to StartInParent.
        /// </summary>
        public override double ClipToParent(double childClock)
        {
            return StartInParent + Last - childClock;
        }


        /// <summary>
        /// Inverse of ClipToParent; parent clock StartInParent gives Last, the last frame of the
        /// child.
        /// </summary>
        public override double ParentToClip(double parentClock)
        {
            return Last - (parentClock - StartInParent);
        }
    }
}
