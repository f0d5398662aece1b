using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ALBELOR.AV.Util
{
	/// <summary>
	/// A value over x, made of sections laid one after the other; within a section the value runs
	/// linearly from its start value to its stop value. Before and after the sections it is 1.
	/// </summary>
	[JsonObject(MemberSerialization.Fields)]
	public class InterpolationCurve
	{
		public class Section
		{
			public double Length;
			public double StartValue;
			public double StopValue;
		}

		public List<Section> Sections = new List<Section>();

		public InterpolationCurve()
		{
		}

		public void AddSection(double length, double startValue, double stopValue)
		{
			Sections.Add(new Section { Length = length, StartValue = startValue, StopValue = stopValue });
		}

		/// <summary>
		/// The area under the curve from 0 to x; with one section of length 10 at value 2, x 4
		/// gives 8 and x 12 gives 22.
		/// </summary>
		public double Integrate(double x)
		{
			if (x <= 0) return x;
			double area = 0, pos = 0;
			foreach (var s in Sections)
			{
				if (x <= pos) break;
				double u = Math.Min(x - pos, s.Length);
				area += s.StartValue * u + (s.StopValue - s.StartValue) * u * u / (2 * s.Length);
				pos += s.Length;
			}
			if (x > pos) area += x - pos;
			return area;
		}

		/// <summary>
		/// Inverse of Integrate: the x whose area is the given one.
		/// </summary>
		public double InverseIntegrate(double area)
		{
			double pos = 0;
			foreach (var s in Sections)
			{
				if (area <= 0) break;
				double slope = (s.StopValue - s.StartValue) / s.Length;
				double sectionArea = (s.StartValue + s.StopValue) * s.Length / 2;
				if (area <= sectionArea)
				{
					if (slope == 0) return pos + area / s.StartValue;
					return pos + (Math.Sqrt(s.StartValue * s.StartValue + 2 * slope * area) - s.StartValue) / slope;
				}
				area -= sectionArea;
				pos += s.Length;
			}
			return pos + area;
		}
	}
}
