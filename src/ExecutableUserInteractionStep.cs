/*
 * Step carried out by the user instead of the instrument. The message constructor marks the step
 * as a user action and stores the pause settings. GetUserAction copies those settings into a
 * package tagged with the step's Id, and HandleUserAction accepts a returned package only when its
 * Id matches this step.
 */
using System;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Instrument
{
  public class ExecutableUserInteractionStep : ExecutableStepBase
  {
		#region constructors

	  /// <summary>
	  /// Wraps an existing domain step and leaves IsUserAction false and the message settings at
	  /// their defaults.
	  /// </summary>
	  public ExecutableUserInteractionStep(IProtocolStep domainStep)
		  : base(domainStep)
	  {
	  }

	  public ExecutableUserInteractionStep(string message, bool timeExpired, bool timeExpiredOrUserAction, bool userAction, TimeSpan wait, bool addEntryToRunLog = true)
		  : base(null)
	  {
		  IsUserAction = true;

		  Message = message;
		  TimeExpired = timeExpired;
		  TimeExpiredOrUserAction = timeExpiredOrUserAction;
		  UserAction = userAction;
		  PauseWait = wait;
		  AddEntryToRunLog = addEntryToRunLog;
	  }

		#endregion

		#region Properties

	  #region Message

	  protected string Message { get; set; }

	  #endregion

    #region TimeExpired

    protected bool TimeExpired { get; set; }

    #endregion

    #region TimeExpiredOrUserAction

    protected bool TimeExpiredOrUserAction { get; set; }

    #endregion

		#region UserAction

    protected bool UserAction { get; set; }

    #endregion

    #region PauseTime

    protected TimeSpan PauseWait { get; set; }

    #endregion

    #region AddEntryToRunLog

    protected bool AddEntryToRunLog { get; set; }

	  #endregion

    #endregion

		#region Public methods

    public override IUserActionPackage GetUserAction()
    {
      UserActionPackageBase userActionPackage = new UserActionPackageBase { Id = Id };
      userActionPackage.Message = Message;
      userActionPackage.TimeExpired = TimeExpired;
      userActionPackage.TimeExpiredOrUserAction = TimeExpiredOrUserAction;
      userActionPackage.UserAction = UserAction;
      userActionPackage.PauseTime = PauseWait;
      userActionPackage.AddEntryToRunLog = AddEntryToRunLog;

      return userActionPackage;
    }

    public override bool HandleUserAction(IUserActionPackage userActionPackage)
    {
      // A package for another step, or one whose Continue is false, gives false, and the step is
      // not treated as confirmed.
      return userActionPackage.Id == Id && userActionPackage.Continue;
    }

	  #endregion
	}
}
