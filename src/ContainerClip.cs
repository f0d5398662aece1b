/*
 * Holds child clips placed in parent time. To render, it asks every active non-effect child for a
 * frame or samples at the converted clock. Active effects then work on the collected list, and the
 * first non-null result is returned while the rest are disposed. Length is the latest child stop.
 * Add and Remove maintain the Parent link and are refused while images render. Append places clips
 * end to end with optional crossfade effects. Children found inactive during rendering are
 * deactivated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
	/// <summary>
	/// can contain a list of clips, returning the first rendered video and audio after applying the active effects
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class ContainerClip : Clip
	{
		/// <summary>
		/// adjusts volume (multiply rountine as linear) of a container or subcontainer run in advance in each subrendering
		/// may contain error/artifacts
		/// </summary>
		public void AdjustVolume(int percentvalue)
		{
			// The effect is not stored here; its constructor receives this container.
			new ALBELOR.AV.AdjustAudio(this, AdjustAudio.AdjustTypes.Multiply, percentvalue);
		}


		public void AdjustVolume(int percentvalue, double start, double length)
		{
			ALBELOR.AV.AdjustAudio item = new ALBELOR.AV.AdjustAudio(this, AdjustAudio.AdjustTypes.Multiply, percentvalue);
			item.StartInParent = start;
			item.Length = length;
		}
		[IgnoreInTypeCheck]
		protected List<Clip> Clips = new List<Clip>();

		[IgnoreInTypeCheck]
		private bool Rendering;

		public ContainerClip() { }

		public ContainerClip(Clip child) : this()
		{
			Add(child);
		}


		/// <summary>
		/// recursively finds the first clip that returns true when calling function passed
		/// </summary>
		public override Clip Find(System.Func<Clip, bool> condition)
		{
			// Children are searched depth-first in list order; base.Find is used only when no
			// descendant matches.
			return Clips.Select(c => c.Find(condition)).FirstOrDefault(c => c != null) ?? base.Find(condition);
		}



		public override Target Target
		{
			set
			{
				base.Target = value;
				Clips.ForEach(c => c.Target = value);
			}
		}

		public override AVRational TimeBase
		{
			set
			{
				base.TimeBase = value;
				Clips.ForEach(c => c.TimeBase = value);
			}

		}

		public override bool DebugMode
		{
			set
			{
				base.DebugMode = value;
				foreach (var c in Clips)
					c.DebugMode = value;
			}
		}

		public override double Length
		{
			get
			{
				if (Clips.Count == 0)
					return 0;
				// Children stopping at 3.0 and 5.5 give 5.5; negative results clamp to 0.
				double r = Clips.Max(c => c.StopInParent);

				if (r < 0)
					r = 0;

				return r;
			}
			set { throw new System.Exception("cannot set length of a container clip"); }
		}


		public override void Add(Clip clip)
		{
			if (clip == null)
				return;

			if (Rendering)
				throw new System.Exception("cannot add while rendering!");

			if (clip.Parent != null)
				throw new System.Exception("cannot re-add a clip to another parent");

			clip.Parent = this;
			Clips.Add(clip);

			// The container adopts the first valid time base from an added child if it has none
			// yet.
			if (TimeBase.IsValid()) return;
			var tb = clip.TimeBase;
			if (tb.IsValid())
				base.TimeBase = tb;
		}


		public override void Remove(Clip clip)
		{
			if (Rendering)
				throw new System.Exception("cannot remove while rendering!");

			if (clip.Parent != this)
				throw new System.Exception("cannot remove other parents child");

			Clips.Remove(clip);
			clip.Parent = null;
		}

		public override void Dump()
		{
			base.Dump();

			if (Clips.Count <= 0)
				return;

			Debug.Indent();
			foreach (var clip in Clips)
				clip.Dump();
			Debug.Unindent();
		}

		public override void Dump(Action<Clip> dumpaction)
		{
			base.Dump(dumpaction);

			if (Clips.Count <= 0)
				return;

			Debug.Indent();
			foreach (var clip in Clips)
				clip.Dump(dumpaction);
			Debug.Unindent();
		}


		/// <summary>
		/// adds clip to end of other clips
		/// </summary>
		/// <param name="clip">clip</param>
		/// <param name="overlap">seconds</param>
		/// <returns></returns>
		public double Append(Clip clip, double overlap = 0.0)
		{
			if (clip == null)
				return 0.0;

			bool crossfade = overlap > 0;
			// A positive overlap crossfades. A negative overlap is used as a positive overlap
			// without blend effects.
			if (!crossfade)
				overlap = -overlap;


			if (Clips.Count == 0)
			{
				clip.StartInParent = 0.0;
				Add(clip);
				return 0.0;
			}


			Clip biggest = null;
			double endOfAll = Double.MinValue;
			foreach (var thisClip in Clips)
			{
				double endOfClip = thisClip.StopInParent;

				if (endOfClip > endOfAll)
				{
					endOfAll = endOfClip;
					biggest = thisClip;
				}
			}


			// Adding first means a clip that already has a parent throws before being positioned.
			Add(clip);

			overlap = GetBestOverlap(clip, overlap);

			// The overlap is capped at a third of both the new clip and the clip ending last.
			// Overlap 2 with lengths 4.5 and 9 gives 1.5, so the clip starts 1.5 before the
			// current end.
			overlap = GetBestOverlap(biggest, overlap);

			clip.StartInParent = endOfAll - overlap;

			if (overlap > 0.0 && crossfade)
			{
				Add(new BlendVideo(clip.StartInParent, overlap));
				Add(new BlendAudio(clip.StartInParent, overlap));

			}

			return overlap;
		}




		static private double GetBestOverlap(Clip clip, double overlap)
		{
			double ClipLength = clip.Length;

			if (overlap * 3 > ClipLength)
				overlap = ClipLength / 3;

			return overlap;
		}


		public IEnumerable<EffectType> ActiveEffectsAtClock<EffectType>(double clock)
		where EffectType : Effect
		{
			return Clips.OfType<EffectType>().Where(clip => clip.IsActiveAtParentClock(clock));
		}


		/// <summary>
		/// Returns the samples corresponding to the clock position
		/// </summary>
		/// <param name="clock"></param>
		/// <returns>Description of Return Values</returns>
		public override AVSamples RenderSamples(double clock)
		{
			// Clocks outside [0, Length) yield null.
			if (clock < 0 || clock >= Length)
				return null;

			//new contentstart trick to avoid longaudioclip bug
			double contentstart = Length;

			// Finds the nearest start or stop of any child after the clock. At clock 2.0, with
			// children starting at 3.5 and stopping at 5, the chunk is limited to 1.5 seconds.
			foreach (Clip clip in Clips)
			{
				double Start = clip.StartInParent;

				if (Start > clock && Start < contentstart)
					contentstart = Start;

				// an effect or clip that stops before also bounds the chunk, so effects stay in their span
				double Stop = clip.StopInParent;
				if (Stop > clock && Stop < contentstart)
					contentstart = Stop;
			}

			double maxlength = contentstart - clock;

			long maxLengthInUnits = TimeBase.ScaleFromDouble(maxlength);

			if (maxLengthInUnits < 0) throw new System.Exception("wrong maxlengthinunits in containerclip:" + maxLengthInUnits);
			// Always requests at least one unit.
			if (maxLengthInUnits < 1) maxLengthInUnits = 1;
			var Samples = new List<AVSamples>();

			foreach (var clip in Clips)
			{
				if (CheckAndDeactivateIfNotActiveAnymore(clip, clock))
					continue;

				var childclip = clip;
				var subclock = childclip.ParentToClip(clock);

				AVSamples s = childclip.RenderSamples(subclock);

				if (s != null)
				{
					Samples.Add(s);
					// Samples are truncated so no child chunk crosses the next boundary.
					if (s.LengthInUnits > maxLengthInUnits)
						s.LengthInUnits = maxLengthInUnits;
				}
			}

			foreach (var thisEffect in ActiveEffectsAtClock<AudioEffect>(clock))
			{
				// Audio effects receive the whole list and may modify it before the first entry is
				// chosen.
				thisEffect.RenderSamples(Samples, thisEffect.ParentToClip(clock));

			}


			// we only use the first samples, the others are disposed
			AVSamples ret = Samples.FirstOrDefault();
			for (int i = 1; i < Samples.Count; i++)
				Samples[i].Dispose();

			return ret;
		}


		private static bool CheckAndDeactivateIfNotActiveAnymore(Clip clip, double clock)
		{
			// Effects are never rendered as sources; they run afterwards through
			// ActiveEffectsAtClock.
			if (clip is Effect) return true;

			if (!clip.IsActiveAtParentClock(clock))
			{
				clip.Deactivate();
				return true;
			}
			return false;
		}

		public override void Deactivate()
		{
			base.Deactivate();

			if (Clips != null)
				foreach (var clip in Clips)
					clip?.Deactivate();
		}

		public override void Dispose()
		{
			base.Dispose();
			if (Clips != null)
				foreach (var clip in Clips)
					clip?.Dispose();
		}


		public override AVImage RenderImage(double clock)
		{


			// Blocks Add and Remove while children render.
			Rendering = true;
			var imageCache = new List<AVImage>(Clips.Count);

			try
			{
				foreach (var clip in Clips)
				{
					if (CheckAndDeactivateIfNotActiveAnymore(clip, clock))
						continue;

					AVImage renderImage = clip.RenderImage(clip.ParentToClip(clock));
					imageCache.Add(renderImage);
				}
			}
			finally
			{
				// A child that throws leaves the container open to changes again.
				Rendering = false;
			}

			foreach (var im in ActiveEffectsAtClock<VideoEffect>(clock))
				im.RenderFrame(imageCache, im.ParentToClip(clock));


			// we only use one image, if its another dispose it
			var retimg = imageCache.FirstOrDefault(img => img != null);
			foreach (var image in imageCache)
				if (image != retimg && image != null)
					image.Dispose();
			return retimg;
		}


		public override Clip Clone()
		{
			ContainerClip copy = (ContainerClip)base.Clone();
			// Each child is cloned and reparented to the copy.
			copy.Clips = Clips.ConvertAll(clip => clip.Clone());
			copy.Clips.ForEach(clip => clip.Parent = copy);
			return copy;
		}


		public override bool HasAudio { get { return Clips.Exists(clip => clip.HasAudio); } }
		public override bool HasVideo { get { return Clips.Exists(clip => clip.HasVideo); } }

		public override void ForEach(System.Action<Clip> action)
		{
			base.ForEach(action);
			foreach (var clip in Clips)
				clip.ForEach(action);
		}


		public override void WireChildren()
		{
			base.WireChildren();

			foreach (var clip in Clips)
				clip.Parent = this;
		}

		public override void Filter(System.Func<Clip, bool> filter)
		{
			// Walks backwards and marks rejected children with null, so indices stay valid; they
			// are removed afterwards. Rejected children are detached and disposed, and kept ones
			// are filtered recursively.
			int i = Clips.Count;
			while (i-- > 0)
			{
				var clip = Clips[i];
				if (filter(clip))
					clip.Filter(filter);
				else
				{
					Clips[i] = null;
					clip.Parent = null;
					clip.Dispose();
				}
			}

			Clips.RemoveAll(c => c == null);

			base.Filter(filter);
		}

		//add an audio fade to this container
		public void AudioFade(double start, double length, int startVolume, int stopVolume)
		{
			// Zero or negative lengths add nothing.
			if (length <= 0) return;
			new FadeAudio(this, start, length, startVolume, stopVolume);
		}

		public Clip AddSilence()
		{
			// Uses the current Length, which is 0 for an empty container.
			var silence = new SilenceClip(0, Length);
			Add(silence);
			return silence;
		}

		public Clip AddDarkness()
		{
			var clip = new ColorClip(0, Length);
			Add(clip);
			return clip;
		}


	}
}
