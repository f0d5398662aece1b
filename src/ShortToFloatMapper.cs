namespace ALBELOR.AV
{
	internal static class ShortToFloatMapper
	{
		const int mapcount = 65536; // for a signed short, it is *2 because values are always pluss minus

		public readonly static double[] Map;

		static ShortToFloatMapper()
		{
			Map = new double[mapcount];
			// Indexed by the short's bit pattern, so negative values fill the upper half; each
			// entry is ui / 32768 * 32767.
			for (int ui = -32768; ui <= 32767; ++ui)
				Map[ui & 0xffff] = ui / 32768.0 * (32768 - 1);
		}

	}

}
