/*
 * Corrects colour in YUV frames through three 256-entry lookup tables, one per plane. The
 * constructor stores the parameters and builds the tables. Each Filter call can first take
 * histograms of the source frame. From them it derives automatic white balance (U/V offsets) and
 * automatic gain (Y gain and offset), which it writes back into the fields. It then rebuilds the
 * tables with MakeGammaLUT and maps src into dst through VideoFilter.Lookup. Automatic settings
 * therefore persist into the next frame's parameters.
 */
using System;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
	/// <summary>
	/// software video effect - only simulates more advanced cameras, usually need some adjustments after this, this is only for a first try
	/// </summary>
	public unsafe class ColorFilter
	{
		public enum LevelAdjust
		{
			None,
			TV2PC,
			PC2TV,
			PC2TVY,
			TV2PCY
		}

		private double y_contrast;
		private double y_bright;
		private double y_gamma;
		private double y_gain;
		private double u_contrast;
		private double u_bright;
		private double u_gamma;
		private double u_gain;
		private double v_contrast;
		private double v_bright;
		private double v_gamma;
		private double v_gain;
		/// <summary>
		/// When set, table outputs are clipped to 16..235 for luma and 16..240 for chroma.
		/// </summary>
		private bool Opt;
		private LevelAdjust Levels;
		private bool Analyze;
		private bool Autowhite, Autogain;

		private byte[] LUT_Y = new byte[256];
		private byte[] LUT_U = new byte[256];
		private byte[] LUT_V = new byte[256];
		/// <summary>
		/// Set by MakeGammaLUT: thresh2 is the first input whose output exceeds the upper limit,
		/// thresh1 the last input whose output falls below 16; -1 and 256 mean no such input.
		/// </summary>
		private int y_thresh1;
		private int y_thresh2;
		private int u_thresh1;
		private int u_thresh2;
		private int v_thresh1;
		private int v_thresh2;


		/// <param name="_cont_y">(-256/256 .. 256/256) Y contrast</param>
		/// <param name="_off_y">(-256/256..256/256) Y(A) brightens or darkens the luminance</param>
		/// <param name="_gain_y">(-256/256..256/256) Y(A) gain</param>
		/// <param name="_gamma_y">(-256/256..256/256) Y gamma correction value</param>
		public ColorFilter(double _gain_y, double _off_y, double _gamma_y, double _cont_y,
						double _gain_u, double _off_u, double _gamma_u, double _cont_u,
						double _gain_v, double _off_v, double _gamma_v, double _cont_v,
			LevelAdjust _levels, bool _opt, bool analyze, bool autowhite, bool autogain)
		{
			y_gain = _gain_y;
			y_bright = _off_y;
			y_gamma = _gamma_y;
			y_contrast = _cont_y;
			u_gain = _gain_u;
			u_bright = _off_u;
			u_gamma = _gamma_u;
			u_contrast = _cont_u;
			v_gain = _gain_v;
			v_bright = _off_v;
			v_gamma = _gamma_v;
			v_contrast = _cont_v;
			Opt = _opt;
			Levels = _levels;
			Analyze = analyze;
			Autowhite = autowhite;
			Autogain = autogain;
			MakeGammaLUT();
		}

		public void Filter(AVFrame* src, AVFrame* dst)
		{

			int step = src->linesize[0];
			int src_width = src->width;
			int src_height = src->height;
			uint[] histY = new uint[256];
			uint[] histU = new uint[256];
			uint[] histV = new uint[256];
			var fact = 1;

			if (Analyze || Autowhite || Autogain)
				VideoFilter.Histogram(src, src->height, histY, histU, histV);

			float sum = 0;
			float sumU = 0;
			float sumV = 0;
			bool haveY = false;
			bool haveU = false;
			bool haveV = false;
			uint minYc = 0, maxYc = 0, minUc = 0, maxUc = 0, minVc = 0, maxVc = 0;
			bool minYf = false, minUf = false, minVf = false;
			bool maxYf = false, maxUf = false, maxVf = false;

			// Outlier allowance for the range search: 1/256 of the pixels for luma, 1/1024 for
			// chroma; a 1920x1080 frame (2073600 pixels) gives 8100 and 2025.
			int threshHalf = src_width * src_height / 256;
			int threshFull = src_width * src_height / 1024;

			// One pass builds the weighted sums for the averages and walks inward from both ends.
			// Each min/max counter holds a running count until it passes its threshold, then is
			// overwritten with the level index where that happened.
			for (uint i = 0; i < 256; i++)
			{
				sum += (float)histY[i] * i;
				sumU += (float)histU[i] * i;
				sumV += (float)histV[i] * i;
				if (histY[i] != 0) haveY = true;
				if (histU[i] != 0) haveU = true;
				if (histV[i] != 0) haveV = true;

				if (!minYf) {
					minYc += histY[i];
					if (minYc > threshHalf)
					{
						minYf = true;
						minYc = i;
					}
				}

				if (!minUf) {
					minUc += histU[i];
					if (minUc > threshFull)
					{
						minUf = true;
						minUc = i;
					}
				}

				if (!minVf) {
					minVc += histV[i];
					if (minVc > threshFull)
					{
						minVf = true;
						minVc = i;
					}
				}

				if (!maxYf) {
					maxYc += histY[255 - i];
					if (maxYc > threshHalf)
					{
						maxYf = true;
						maxYc = 255 - i;
					}
				}

				if (!maxUf) {
					maxUc += histU[255 - i];
					if (maxUc > threshFull)
					{
						maxUf = true;
						maxUc = 255 - i;
					}
				}

				if (!maxVf) {
					maxVc += histV[255 - i];
					if (maxVc > threshFull)
					{
						maxVf = true;
						maxVc = 255 - i;
					}
				}

			}

			double avg = sum / (src_width * src_height);
			double avgU = sumU * fact / (src_width * src_height);
			double avgV = sumV * fact / (src_width * src_height);

			if (Autowhite)
			{
				// Moves average chroma to 127; an average U of 135 gives u_bright -8, which
				// MakeGammaLUT adds directly in pixel units.
				u_bright = 127 - (int)avgU;
				v_bright = 127 - (int)avgV;
			}

			if (Autogain)
			{
				// The measured range is clamped into 16..236 before stretching it to a span of
				// 220; both ends are, so a dark or bright frame gives an empty range.
				maxYc = Math.Max(Math.Min(maxYc, 236), 16);
				minYc = Math.Min(Math.Max(minYc, 16), 236);

				// Maps the measured range onto 16..236. For min 40 and max 200: f = 220/160 =
				// 1.375, y_gain = 352-256 = 96, y_bright = -(55-16) = -39. MakeGammaLUT then sends
				// 40 to 16 and 200 to 236. An empty range leaves gain and offset unchanged.
				if (minYc != maxYc)
				{
					var line = (maxYc - minYc);
					double f = 220.0 / line;
					y_gain = (int)(256.0 * f) - 256;
					y_bright = -(int)(f * minYc - 16.0);
				}
			}


			// Rebuilt on every frame so automatic and constructor settings both take effect.
			MakeGammaLUT();
			// dst may be src itself.
			VideoFilter.Lookup(src, dst, src_height, LUT_Y, LUT_U, LUT_V);

		}


		/// <summary>
		/// Luma works on values normalised to 0..1, with each parameter turned into a factor
		/// (p+256)/256, so 0 is neutral. Level conversions work on value*8 for three fractional
		/// bits, and the +4 rounds before dividing by 8 again.
		/// </summary>
		private void MakeGammaLUT()
		{
			y_thresh1 = u_thresh1 = v_thresh1 = -1;
			y_thresh2 = u_thresh2 = v_thresh2 = 256;

			int i, oi;
			double gain = (y_gain + 256.0) / 256.0;
			double contrast = (y_contrast + 256.0) / 256.0;
			double offset = (y_bright + 256.0) / 256.0;
			double gamma = (y_gamma + 256.0) / 256.0;



			gamma = Math.Max(gamma, 0.01); //avoid diveision by zero


			double tmp;
			for (i = 0; i < 256; i++)
			{
				oi = i * 8;
				switch (Levels)
				{
					// TV2PC stretches 16..235 to 0..255: i=235 gives oi=1880, (1752*76309)/65536 =
					// 2039, +4 = 2043, /8 = 255; i=16 gives 0. PC2TV is the inverse compression.
					case LevelAdjust.TV2PC: case LevelAdjust.TV2PCY: oi = (oi - 128) * 76309 / 65536 + 4; break;
					case LevelAdjust.PC2TV: case LevelAdjust.PC2TVY: oi = oi * 65536 / 76309 + 128 + 4; break;
				}
				oi = oi / 8;

				tmp = oi / 256.0;

				// With gain, contrast and offset all 0 this reduces to tmp. Contrast pivots on
				// 0.5. Gamma is applied only for a nonzero parameter and a positive value, and the
				// 0.01 floor keeps 1/gamma finite.
				tmp = tmp * gain + ((tmp - 0.5) * contrast + 0.5) - tmp + (offset - 1.0);
				if (y_gamma != 0.0 && tmp > 0.0)
				{
					tmp = Math.Pow(tmp, 1.0 / gamma);
				}
				oi = (int)Math.Floor(tmp * 256.0 + 0.5);
				if (oi > 255) oi = 255; else if (oi < 0) oi = 0;
				if (oi > 235)
				{
					if (y_thresh2 > 255) y_thresh2 = i;
					if (Opt) oi = 235; //clip luma to TV standard
				}
				else if (oi < 16)
				{
					y_thresh1 = i;
					if (Opt) oi = 16;
				}

				LUT_Y[i] = (byte)oi;
			}

			// Chroma works in pixel units: gain and contrast are factors scaled by 256, the offset
			// is added directly, and contrast pivots on 128.
			gain = u_gain + 256.0;
			contrast = u_contrast + 256.0;
			offset = u_bright;

			for (i = 0; i < 256; i++)
			{
				oi = i * 8;
				switch (Levels)
				{
					// 16*64 is 128 in the value*8 scale, so chroma conversions scale around 128.
					// The Y-only modes PC2TVY and TV2PCY have no case here and leave chroma
					// unchanged.
					case LevelAdjust.PC2TV: oi = (oi - 16 * 64) * 116129 / 132201 + 16 * 64 + 4; break;
					case LevelAdjust.TV2PC: oi = (oi - 16 * 64) * 132201 / 116129 + 16 * 64 + 4; break;
				}
				oi = oi / 8;
				tmp = oi;

				oi = (int)Math.Floor((tmp * gain / 256.0 + ((tmp - 128.0) * contrast / 256.0 + 128.0) - tmp + offset) + 0.5);
				if (oi > 255) oi = 255; else if (oi < 0) oi = 0;
				if (oi > 240)
				{
					if (u_thresh2 > 255) u_thresh2 = i;
					if (Opt) oi = 240; //clip chroma to TV standard
				}
				else if (oi < 16)
				{
					u_thresh1 = i;
					if (Opt) oi = 16;
				}
				LUT_U[i] = (byte)oi;
			}
			gain = v_gain + 256.0;
			contrast = v_contrast + 256.0;
			offset = v_bright;

			for (i = 0; i < 256; i++)
			{
				oi = i * 8;
				switch (Levels)
				{
					case LevelAdjust.PC2TV: oi = (oi - 16 * 64) * 91881 / 104597 + 16 * 64 + 4; break;
					case LevelAdjust.TV2PC: oi = (oi - 16 * 64) * 104597 / 91881 + 16 * 64 + 4; break;
				}
				oi = oi / 8;
				tmp = oi;

				oi = (int)Math.Floor((tmp * gain / 256.0 + ((tmp - 128.0) * contrast / 256.0 + 128.0) - tmp + offset) + 0.5);
				if (oi > 255) oi = 255; else if (oi < 0) oi = 0;
				if (oi > 240)
				{
					if (v_thresh2 > 255) v_thresh2 = i;
					if (Opt) oi = 240; //clip chroma to TV standard
				}
				else if (oi < 16)
				{
					v_thresh1 = i;
					if (Opt) oi = 16;
				}
				LUT_V[i] = (byte)oi;
			}
		}
	}
}
