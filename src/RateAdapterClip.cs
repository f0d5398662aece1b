using System.Linq;
using ALBELOR.AV.Util;
using Newtonsoft.Json;

namespace ALBELOR.AV
{
	/// <summary>
	/// Plays its child at a rate per section of the child's time: rate 2 stretches the section
	/// to twice its length in the parent, so each frame shows twice as long.
	/// </summary>
	[JsonObject(MemberSerialization.Fields)]
	public class RateAdapterClip : ClipWrapper
	{
		public InterpolationCurve Rates = new InterpolationCurve();

		protected RateAdapterClip() { }

		public RateAdapterClip(Clip child)
			: base(child, 0, child.Length)
		{
		}

		public void AddSection(double length, double rate)
		{
			Rates.AddSection(length, rate, rate);
		}

		/// <summary>
		/// True while every section plays at rate 1, so the child's audio keeps its speed.
		/// </summary>
		public bool HasChildSpeed => Rates.Sections.All(s => s.StartValue == 1 && s.StopValue == 1);

		internal override double ClipToParentLength(double clipLength)
		{
			return Rates.Integrate(clipLength);
		}

		internal override double ParentToClipLength(double parentLength)
		{
			return Rates.InverseIntegrate(parentLength);
		}
	}
}
