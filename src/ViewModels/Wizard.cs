/*
 * Declares the task kinds and wizard steps, each numbered from zero in declaration order.
 */
namespace PstKit.App.ViewModels;

public enum TaskKind
{
    Convert,
    Repair,
}

public enum WizardStep
{
    Home,
    SelectFile,
    Scanning,
    Preview,
    Save,
    Working,
    Done,
}
