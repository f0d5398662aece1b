/*
 * Defines run states plus a runner contract exposing its state, a Changed callback, waiting and
 * pulsing.
 */
using System;

namespace ALBELOR.AV
{
	public enum RunStates
	{
		Run,
		Pause,
		Finish,
		Cancel
	}

	public interface IRunner
	{
		RunStates RunState { get; }
		bool Running { get; }
		bool Stopped { get; }
		Action Changed { get; set; }
		void WaitForChange();
		void PulseAll();
	}
}
