/*
 * Contract for a process that starts with a completion callback, can be stopped, and reports
 * through a ProgressNotifier.
 */
namespace AldeFen.Processing
{
	public delegate void ProcessingDoneHandler(IProcess process, GarroLio.EProcessDoneState state);

	public interface IProcess
	{
		void StartProcess(ProcessingDoneHandler callBack);
        
		void StopProcessing();
        
		ProgressNotifier ProgressMeter { set; get; }
	}
}
