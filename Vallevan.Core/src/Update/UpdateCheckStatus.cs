/*
 * Outcomes of an update check, and the stages of applying one.
 */
namespace Vallevan.Core.Update;

public enum UpdateCheckStatus { UpToDate, Available, Failed }
public enum UpdateStage { Downloading, Verifying, Installing }
