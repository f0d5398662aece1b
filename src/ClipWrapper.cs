/*
 * Wraps one child clip and forwards timing, target, debug dumps and lifecycle calls to it, while
 * shifting the images it renders by fixed and target-relative offsets. The constructor claims the
 * child by setting its Parent and rejects a child that already has one; Clone and WireChildren set
 * that link again. Setting Target passes a copy scaled by ScaleX/ScaleY to the child. Render calls
 * convert the parent clock with the child's ParentToClip before delegating, and samples are
 * returned without adjustment.
 */
using System.Drawing;

namespace ALBELOR.AV
{
	/// <summary>
	/// like the facade pattern for clips, but overrides rectangle to include offset
	/// </summary>
	public abstract class ClipWrapper : SimpleClip
	{
		protected Clip _Child;
		public Clip Child { get { return _Child; } }
		/// <summary>
		/// Fractions of the wrapper's own target size added to the image location; RelativeX 0.25
		/// on a 1920-wide target adds (int)(480+0.5) = 480 pixels.
		/// </summary>
		public float RelativeX;
		public float RelativeY;
		public int OffsetX;
		public int OffsetY;

		public float ScaleX=1F;    // pre-scaling factors    - scale is done to child
		public float ScaleY=1F;    // e.g. 0.5 = half width

		// only for deserialization
		protected ClipWrapper() { }

		public ClipWrapper(Clip child, double start, double length)
			: base(start, length)
		{
			_Child = child;
			if (_Child.Parent != null)
				throw new System.Exception("cannot add clip to wrapper that has a parent link");
			_Child.Parent = this;
		}
		
		public override bool HasVideo { get { return _Child?.HasVideo ?? false; } }
		public override bool HasAudio { get { return _Child?.HasAudio ?? false; } }


		public override FFmpeg.AutoGen.AVRational TimeBase
		{
			set
			{
				base.TimeBase = value;
				_Child.TimeBase = value;
			}
		}

		public override Target Target
		{
			set
			{
				base.Target = value;
				Target t = value;
				// The child size is rounded to the nearest pixel: 1920x1080 with both scales 0.5
				// gives 960x540. With both scales at 1 the child gets the same Target value
				// unchanged.
				if (ScaleX != 1 || ScaleY != 1)
					t = new Target(value) { Size = new Size((int)((value.Size.Width * ScaleX) + 0.5), (int)((value.Size.Height * ScaleY) + 0.5)) };
				_Child.Target = t;
			}
		}

		public override void Dump()
		{
			base.Dump();
			System.Diagnostics.Debug.Indent();
			_Child.Dump();
			System.Diagnostics.Debug.Unindent();
		}

		public override void Dump(System.Action<Clip> dumpAction)
		{
			base.Dump(dumpAction);
			System.Diagnostics.Debug.Indent();
			_Child.Dump(dumpAction);
			System.Diagnostics.Debug.Unindent();
		}


		public override void ForEach(System.Action<Clip> action)
		{
			base.ForEach(action);
			_Child.ForEach(action);
		}

		public override void WireChildren()
		{
			base.WireChildren();
			_Child.Parent = this;
		}

		public override void Filter(System.Func<Clip, bool> filter)
		{
			base.Filter(filter);
			_Child?.Filter(filter);
		}

		public override Clip Clone()
		{
			ClipWrapper copy = (ClipWrapper)base.Clone();
			Clip clone = _Child.Clone();
			// The copy gets its own cloned child whose Parent is the copy, so the two wrappers
			// never share a child.
			copy._Child = clone;
			clone.Parent = copy;
			return copy;
		}

		private AVImage AdjustResult(AVImage image)
		{
			// A null image from the child is passed through. The offset uses the wrapper's Target,
			// not the child's scaled target.
			if (image != null)
				image.Location = new Point(image.Location.X + OffsetX + (int)(RelativeX * Target.Size.Width + 0.5), image.Location.Y + OffsetY + (int)(RelativeY * Target.Size.Height + 0.5));

			return image;
		}


		public override AVImage RenderImage(double clock)
		{
			return AdjustResult(_Child.RenderImage(_Child.ParentToClip(clock)));
		}

		public override AVSamples RenderSamples(double clock)
		{
			return _Child.RenderSamples(_Child.ParentToClip(clock));
		}


		public override void Deactivate()
		{
			base.Deactivate();
			_Child?.Deactivate();
		}

		public override void Dispose()
		{
			base.Dispose();
			_Child?.Dispose();
		}
	}
}
