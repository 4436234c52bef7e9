// Project-wide aliases for framework names that are a namespace in some files and a qualifier or
// type in others (BssStages, Lock, ProcessWrapper).
global using BssStages = Google.Hpe.Scoping.BssStages;
global using Lock = Google.Hpe.Utils.Lock.Lock;
global using ProcessWrapper = Google.Hpe.Utils.ProcessWrapper.ProcessWrapper;
global using IProcessWrapper = Google.Hpe.Utils.ProcessWrapper.IProcessWrapper;
global using ExitInfoArgs = Google.Hpe.Utils.ProcessWrapper.ProcessWrapper.ExitInfoArgs;
