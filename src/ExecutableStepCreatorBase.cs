/*
 * Abstract factory that turns protocol steps and instrument settings into executable steps for one
 * instrument type. Derived creators must supply the layout setter, the general step builder and
 * the finalization, plate-in and plate-out builders. The configuration setters and the optional
 * step builders throw NotImplementedException unless a derived creator overrides them. The
 * user-interaction step is the one step built in full here, and it is built the same way for every
 * instrument.
 */
using System;
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Instrument
{
	/// <summary>
	///   Defines an abstract base class for an executable step creator and sets the plate (layout) on which the steps shall operate.
	/// </summary>
	public abstract class ExecutableStepCreatorBase : IExecutableStepCreator
	{
		#region Public Methods

		/// <summary>
		/// Derived creators receive the plate layout here; the base class keeps no copy of it.
		/// </summary>
		public abstract void SetLayout(LayoutData plateData);

		public abstract IExecutableStep CreateExecutableStep(
			IProtocolStep domainStep,
			uint defaultTimer,
			uint currentIteration = 0);

		public abstract IExecutableStep CreateProtocolFinalizationStep(
			uint defaultTimer,
			bool isIncubatorInstalled = true,
			bool isGasInstalled = false);

		public abstract IExecutableStep CreatePlateInStep(uint defaultTimer, bool checkPlateInserted = false);

		public abstract IExecutableStep CreatePlateOutStep(uint defaultTimer);

		/// <summary>
		/// Each read returns a new empty list, so adding to it changes nothing kept by the creator;
		/// derived creators override this to expose their own dispensers.
		/// </summary>
		public virtual IEnumerable<IDispenserParameters> DispenserParameters => new List<IDispenserParameters>();

		/// <summary>
		/// This base version always throws, so callers should only use the setters and builders
		/// that the concrete creator overrides, or else catch NotImplementedException.
		/// </summary>
		public virtual void SetDispenserParameters(IEnumerable<IDispenserParameters> dispenserParameters, AutoPrimeVolume autoPrimeVolumeSetting)
		{
			throw new NotImplementedException("Not implemented in base class");
		}

		public virtual void SetPlateMoveParameters(uint plateAcceleration, bool useSettleDelay, TimeSpan defaultSettleDelay)
		{
			throw new NotImplementedException("Not implemented in base class");
		}

		public virtual void SetMeasurementOrder(int executionOrder)
		{
			throw new NotImplementedException("Not implemented in base class");
		}

		public virtual void SetWellInterval(TimeSpan? wellInterval)
		{
			throw new NotImplementedException("Not implemented in base class");
		}

		public virtual void SetCurrentPlateAdapterHeight(decimal trayZHeight)
		{
			throw new NotImplementedException("Not implemented in base class");
		}

		/// <summary>
		/// The kinetic loop, well loop and dispense arguments default to null, so a caller can pass
		/// only the measurement step when no loop is involved.
		/// </summary>
		public virtual IExecutableStep CreateExecutableLoopStep(
			IProtocolStep measurementStep,
			uint defaultTimer,
			IProtocolStep kineticLoopStep = null,
			IProtocolStep wellLoopStep = null,
      IEnumerable<IProtocolStep> dispenseSteps = null)
		{
			throw new NotImplementedException("Not implemented in base class");
		}

		public virtual IExecutableStep CreateBackgroundShakeStep(IProtocolStep domainStep, bool onOff, uint defaultTimer)
		{
			throw new NotImplementedException("Not implemented in base class");
		}

		public virtual IExecutableStep CreateWaitStep(
			IProtocolStep domainStep,
			bool start,
			bool wait,
			uint timer,
			TimeSpan time)
		{
			throw new NotImplementedException("Not implemented in base class");
		}

		public virtual IExecutableStep CreateAutoCalibrationStep(
			uint defaultTimer,
			bool autoCalibrationOn,
			IEnumerable<IProtocolStep> childSteps = null,
			bool calibrate = false)
		{
			throw new NotImplementedException("Not implemented in base class");
		}

		/// <summary>
		/// This method is not virtual, so every creator builds the same step type. Because that
		/// step has no domain step, its Id is the fresh Guid made by the base constructor, and the
		/// arguments are stored unchanged.
		/// </summary>
		public IExecutableStep CreateExecutableUserInteractionStep(
			string message,
			bool timeExpired,
			bool timeExpiredOrUserAction,
			bool userAction,
			TimeSpan wait,
			bool addEntryToRunLog = true)
		{
			return new ExecutableUserInteractionStep(message, timeExpired, timeExpiredOrUserAction, userAction, wait, addEntryToRunLog);
		}

		public virtual IEnumerable<IExecutableStep> CreateInitStep(
			uint defaultTimer,
			bool useOpticalResponseCorrection = false,
			bool isIncubatorInstalled = true,
			bool isGasInstalled = true)
		{
			throw new NotImplementedException("Not implemented in base class");
		}

		#endregion
	}
}
