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
        /// Mirrors within the span: a child clock of 0 maps to the parent end, and a child clock of
        /// Length maps to StartInParent.
        /// </summary>
        public override double ClipToParent(double childClock)
        {
            return StartInParent + Length - childClock;
        }


        /// <summary>
        /// Inverse of ClipToParent; parent clock StartInParent gives Length, the last moment of the
        /// child.
        /// </summary>
        public override double ParentToClip(double parentClock)
        {
            return Length - (parentClock - StartInParent);
        }
    }
}
