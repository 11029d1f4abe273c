/*
 * Seven removal wizard stages; Loading, the first member, is the default value.
 */
namespace Vallevan.App.ViewModels;

public enum RemovalWizardStage { Loading, Failed, Ready, Working, UninstallProblem, Review, Done }
