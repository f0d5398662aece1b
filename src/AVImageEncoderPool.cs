/*
 * Keeps idle AVImageEncoder instances for reuse. GetEncoder hands out the last pooled encoder, or
 * a new one, inside a Lease, and disposing the Lease puts the encoder back; both steps lock the
 * same object.
 */
using System.Collections.Generic;

namespace ALBELOR.AV {

	public class AVImageEncoderPool {

		// API: while(true) using (var lease=AVImageEncoderPool.GetEncoder()) lease.Encoder.Encode(image);

		static readonly object Lock = new object();
		static List<AVImageEncoder> Pool = new List<AVImageEncoder>();

		public class Lease : System.IDisposable {
			public readonly AVImageEncoder Encoder;

			public Lease(AVImageEncoder encoder) {
				Encoder = encoder;
			}

			public void Dispose() {
				lock (Lock)
					Pool.Add(Encoder);
			}
		}

		public static Lease GetEncoder() {
			lock (Lock) {
				return new Lease(Pool.Count == 0 ? new AVImageEncoder() : GetEntryFromPool());
			}
		}

		static AVImageEncoder GetEntryFromPool() {
			var ix = Pool.Count - 1;
			var encoder = Pool[ix];
			Pool.RemoveAt(ix);
			return encoder;
		}

	}
}
