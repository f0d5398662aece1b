/*
 * Helpers for releasing COM wrappers and disposing collections. Release ignores null and non-COM
 * objects and swallows InvalidComObjectException. DisposeAll skips items that are not IDisposable
 * and traces, rather than throws, exceptions from Dispose. ReleaseLater returns an IDisposable for
 * using blocks that runs the release once, either on Dispose or from its finalizer.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;

namespace ALBELOR.AV
{
	public static class ComTools
	{
		public static void Release(this object o)
		{
			if (o == null)
				return;

			if (!o.GetType().IsCOMObject)
				return;

			try
			{
				Marshal.ReleaseComObject(o);
			}
			catch (InvalidComObjectException)
			{
			}
		}

		public static void ReleaseAll(this IEnumerable<object> objects)
		{
			foreach (var o in objects)
				o.Release();
		}



		public static void DisposeReleaseAll(this IEnumerable<object> objects)
		{
			DisposeAll(objects);
			// Disposal runs before release, and the sequence is enumerated twice.
			ReleaseAll(objects);
		}


		public static void DisposeAll(this IEnumerable objects)
		{
			var enumerator = objects.GetEnumerator();
			while (enumerator.MoveNext())
			{
				IDisposable disposableObject;
				try
				{
					disposableObject = enumerator.Current as IDisposable;
				}
				catch (InvalidComObjectException)
				{
					continue;
				}

				if (disposableObject == null)
					continue;

				try
				{
					disposableObject.Dispose();
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.WriteLine(string.Format("Error while disposing a instance of type {0}:{1}", disposableObject.GetType().FullName, ex));
				}

			}
		}


		public static IDisposable ReleaseLater(this object o)
		{
			return new DummyDisposable(() => o.Release());
		}

		public static IDisposable ReleaseLater(this IEnumerable<object> objects)
		{
			// ToArray fixes the set of objects at the moment of this call.
			return ReleaseLater(objects.ToArray());
		}


		public static IDisposable ReleaseLater(params object[] objects)
		{
			return new DummyDisposable(() => Array.ForEach(objects, o => o.Release()));
		}



		class DummyDisposable : IDisposable
		{
			private Action dispose;
			private bool alreadyDisposed;

			public DummyDisposable(Action dispose)
			{
				this.dispose = dispose;
			}

			/// <summary>
			/// Ensures the release still happens if Dispose is never called, though then on the
			/// finalizer thread.
			/// </summary>
			~DummyDisposable()
			{
				Dispose();
			}


			public void Dispose()
			{
				if (alreadyDisposed) return;
				alreadyDisposed = true;
				dispose();
			}
		}


	}
}
