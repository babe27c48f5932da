namespace NetLens.Analysis;

/// <summary>How serious a warning is; higher values are more serious.</summary>
public enum WarningLevel { Info, Varning, Allvarlig }
