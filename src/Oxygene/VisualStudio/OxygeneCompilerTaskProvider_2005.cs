/*
 * Runs builds of one project configuration for the Visual Studio build manager. StartBuild asks
 * every advised status callback whether to go on, prepares project state on the calling thread,
 * then builds on a separate STA thread. When that thread ends, it notifies the callbacks and turns
 * the build events into task-list entries. Initialize must run before any build so the
 * configuration, its name, the project and the hierarchy are set. Stop waits on the running build
 * through the shared fThreadActive flag, and the query methods report clean and up-to-date checks
 * as unsupported.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using BranoMex.Oxygene.Project;
using BranoMex.Oxygene.VisualStudio.Build;
using BranoMex.Oxygene.VisualStudio.Utilities;
using BranoMex.Oxygene.MSBuild;

public class OxygeneCompilerTaskProvider : TaskProviderBase, IVSOxygeneCompiler, IVsBuildableProjectCfg
{
	static readonly Guid fProviderGuid;

	IVsOutputWindowPane fBuildOutputWindowPane;
	string fReferenceXml;
	bool fRebuildAll;
	/// <summary>
	/// Holds IVsBuildStatusCallback entries, or null once unadvised; a callback's cookie is its
	/// index plus one.
	/// </summary>
	ArrayList fBuildStatusCallbacks;
	/// <summary>
	/// Set just before the build thread starts and cleared in its finally block; WaitForThreadEnded
	/// polls it.
	/// </summary>
	bool fThreadActive;
	OxygeneCompilerCFGAbstract fCFG;
	string fCFGName;
	IOxygeneProject fProject;
	IVsHierarchy fHierarchy;

	static OxygeneCompilerTaskProvider()
	{
		fProviderGuid = new Guid("{C26ABCE2-54B5-441b-8982-B7C9ACF303AE}");
	}

	public OxygeneCompilerTaskProvider()
	{
		fThreadActive = false;
		fBuildStatusCallbacks = new ArrayList();
	}

	bool BuildBegin()
	{
	    // Starts at 1; the first callback that sets it to 0 cancels the build, later callbacks are
	    // not asked, and BuildEnd is then never sent.
	    int lContinue = 1;
	    for(int I = 0;I < fBuildStatusCallbacks.Count;I++)
		{
		    if(fBuildStatusCallbacks[I] == null) continue;
		    (fBuildStatusCallbacks[I] as IVsBuildStatusCallback).BuildBegin(ref lContinue);
		    if(lContinue == 0) return false;
		}
		return true;
	}

    void BuildEnd(bool fSuccess)
	{
	    for(int I = 0;I < fBuildStatusCallbacks.Count;I++)
		{
		    if(fBuildStatusCallbacks[I] == null) continue;
		    (fBuildStatusCallbacks[I] as IVsBuildStatusCallback).BuildEnd((fSuccess ? 1 : 0));
		}
	}

	/// <summary>
	/// Runs on the calling thread: InitForThread replaces fProject, and the reference XML and
	/// output pane are captured before the build thread reads them.
	/// </summary>
	void BuildThreadProc(IVsOutputWindowPane aOWP)
	{
		fCFG.InitForThread(out fProject);
		fReferenceXml = ProjectBuilder.GetReferenceXml(fProject);
		fProject.SetActiveConfiguration(fCFGName);
		fBuildOutputWindowPane = aOWP;

		Thread lThread = new Thread(new ThreadStart(BuildThreadStart));
		lThread.SetApartmentState(ApartmentState.STA);
		// The new thread copies the caller's cultures so culture-dependent text is produced under
		// the same settings as the calling thread.
		lThread.CurrentCulture   = Thread.CurrentThread.CurrentCulture;
		lThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
		fThreadActive = true;
		ThreadHelper.Start(lThread);
	}

	void BuildThreadStart()
	{
		bool lSuccess = false;
		try
		{
			// Sets the configuration again, this time on the build thread itself.
			fProject.SetActiveConfiguration(fCFGName);

			string lXml = fProject.SaveToXML();
			BuildEvent[] lEvents;
			lSuccess = ProjectBuilder.BuildProject(fProject.ProjectFileName,
									 lXml,
									 fCFGName,
									 fRebuildAll,
									 fReferenceXml,
									 fBuildOutputWindowPane,
									 "",
									 out lEvents);
			RefreshProviderTasks(lEvents);
		}
		catch(Exception E)
		{
			// Exceptions, including a failed cast of an event, are written to the output pane
			// instead of propagating, and lSuccess stays false.
			fBuildOutputWindowPane.OutputString(String.Format("Unhandled {0} during build ({1})", E.GetType().ToString(), E.Message));
		}
		finally
		{
			// In finally, so callbacks always get BuildEnd and fThreadActive is cleared; otherwise
			// a waiting Stop would loop forever.
			BuildEnd(lSuccess);
			fThreadActive = false;
		}
	}

	/// <summary>
	/// Adds one task per event between DeferRefreshProviderTasks and DoRefreshProviderTasks. Errors
	/// get high priority, warnings normal, and anything else low. For example, error number 12 with
	/// message "x" gives the text "(12) x".
	/// </summary>
	void RefreshProviderTasks(BuildEvent[] aEvents)
	{
		DeferRefreshProviderTasks();
	    for(int I = 0;I < aEvents.Length;I++)
		{
			BuildEventBase lEvt = (BuildEventBase)aEvents[I];
			string lPTDesc = String.Format("({0}) {1}", lEvt.ErrorNumber, lEvt.Message);
			VSTASKPRIORITY lPriority;
			if(aEvents[I] is BuildErrorEvent) lPriority = VSTASKPRIORITY.TP_HIGH;
			else if(aEvents[I] is BuildWarningEvent) lPriority = VSTASKPRIORITY.TP_NORMAL;
			else lPriority = VSTASKPRIORITY.TP_LOW;
			var lNewTP = new NotificationTaskItem(this, MARKERTYPE.MARKER_COMPILE_ERROR, true,
												lPriority, lEvt.LineNumber, lEvt.CharPosition, lEvt.LineNumberEnd, lEvt.CharPositionEnd,
												lPTDesc, false,
												lEvt.FileName,
												null,
												VSTASKCATEGORY.CAT_BUILDCOMPILE,
												1,
												"oxygene.compiler.error",
												fProject.ProjectFileName, false);
			lNewTP.fHierarchy = fHierarchy;
			AddProviderTask(lNewTP);
		}
		DoRefreshProviderTasks();
	}

	void CleanThreadProc(IVsOutputWindowPane aOWP)
	{
	}

	/// <summary>
	/// Runs synchronously and reads the configuration's current name rather than the cached
	/// fCFGName.
	/// </summary>
	bool UpToDateCheckThreadProc()
	{
		string lActiveConfig = fCFG.GetCFGName();
		fProject.SetActiveConfiguration(lActiveConfig);
		return UpToDateChecker.IsUpToDate(fProject);
	}

	protected override string GetProviderName()
	{
		return "Oxygene Compiler Task Provider";
	}

	protected override Guid GetProviderGuid()
	{
		return fProviderGuid;
	}

	public void Initialize(OxygeneCompilerCFGAbstract aCFG, IOxygeneProject aProject, IVsHierarchy aHierarchy)
	{
		fCFG = aCFG;
		fCFGName = fCFG.GetCFGName();
		fProject = aProject;
		fHierarchy = aHierarchy;
	}

	public void Close()
	{
		DisposeTaskProvider();
		fProject = null;
		fCFG = null;
	}

	public void SetProjectSite(string aFileName, Microsoft.VisualStudio.OLE.Interop.IServiceProvider aServiceProvider)
	{
	}

	public void ResetState()
	{
	}

	/// <summary>
	/// Loads the file with the global MSBuild engine. BinPath is set to the folder of the core
	/// library, and each AvailableItemName item's Include value is appended to itemNames.
	/// </summary>
	public void GetAvailableItems(string filename, StringCollection itemNames)
	{
		Microsoft.Build.BuildEngine.Engine lEng = Microsoft.Build.BuildEngine.Engine.GlobalEngine;
		lEng.BinPath = Path.GetDirectoryName(typeof (System.String).Assembly.Location);
		Microsoft.Build.BuildEngine.Project lProj = new Microsoft.Build.BuildEngine.Project(lEng);
		lProj.Load(filename);
		lProj.GlobalProperties.SetProperty("BuildingInsideVisualStudio", true.ToString());
		Microsoft.Build.BuildEngine.BuildItemGroup lOutput = lProj.GetEvaluatedItemsByName("AvailableItemName");
		for(int i = 0;i < lOutput.Count;i++) itemNames.Add(lOutput[i].Include);
	}

	/// <summary>
	/// Builds synchronously as a non-rebuild with no output pane; the result and events are
	/// discarded.
	/// </summary>
	public void ExecuteCompile(string filename, string aReferenceXml)
	{
		string lXml = fProject.SaveToXML();
		BuildEvent[] lEvents;
		ProjectBuilder.BuildProject(fProject.ProjectFileName, lXml, fCFGName, false, aReferenceXml, null, "", out lEvents);
	}

	/// <summary>
	/// BinPath is a "v3.5" folder beside the core library's folder. Only a DisableDebugLaunch value
	/// equal to "true", ignoring case, returns true; a missing property returns false.
	/// </summary>
	public bool IsDebugLaunchDisabled(string filename)
	{
		Microsoft.Build.BuildEngine.Engine lEng = Microsoft.Build.BuildEngine.Engine.GlobalEngine;
		string lBinPath = Path.GetDirectoryName(typeof (System.String).Assembly.Location);
		lBinPath = Path.Combine(Path.GetDirectoryName(lBinPath), "v3.5");
		lEng.BinPath = lBinPath;
		Microsoft.Build.BuildEngine.Project lProj = new Microsoft.Build.BuildEngine.Project(lEng);
		lProj.Load(filename);
		Microsoft.Build.BuildEngine.BuildProperty lOutput = lProj.EvaluatedProperties["DisableDebugLaunch"];
		if((lOutput != null) && (lOutput.Value.ToLowerInvariant() == "true")) return true;
		return false;
	}

	/// <summary>
	/// StopThreads is called first. With aWait, this pumps window messages every 10 ms until the
	/// build thread clears fThreadActive, so the UI keeps responding meanwhile.
	/// </summary>
	public void WaitForThreadEnded(bool aWait)
	{
		ThreadHelper.StopThreads();
		if(aWait)
		{
			while(fThreadActive)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}
	}

	/// <summary>
	/// Reuses the first freed slot. With slots [A, null, C], a new callback goes to index 1 and
	/// gets cookie 2. With no free slot, Add returns the new index, so the cookie equals the new
	/// count.
	/// </summary>
	public int AdviseBuildStatusCallback(IVsBuildStatusCallback pIVsBuildStatusCallback, out uint pdwCookie) {
		for(int I = 0;I < fBuildStatusCallbacks.Count;I++) {
			if(fBuildStatusCallbacks[I] == null) {
				pdwCookie = (uint)(I+1);
				fBuildStatusCallbacks[I] = pIVsBuildStatusCallback;
				return VSConstants.S_OK;
			}
		}
		pdwCookie = (uint)(fBuildStatusCallbacks.Add(pIVsBuildStatusCallback)+1);
		return VSConstants.S_OK;
	}

	public int get_ProjectCfg(out IVsProjectCfg ppCfg) {
		ppCfg = (IVsProjectCfg)fCFG;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Reports build as supported and ready; null or empty arrays are left untouched.
	/// </summary>
	public int QueryStartBuild(uint dwOptions, int[] pfSupported, int[] pfReady) {
		if((pfSupported != null) && (pfSupported.Length > 0)) pfSupported[0] = 1;
		if((pfReady != null) && (pfReady.Length > 0)) pfReady[0] = 1;
		return VSConstants.S_OK;
	}

	public int QueryStartClean(uint dwOptions, int[] pfSupported, int[] pfReady) {
		if((pfSupported != null) && (pfSupported.Length > 0)) pfSupported[0] = 0;
		if((pfReady != null) && (pfReady.Length > 0)) pfReady[0] = 0;
		return VSConstants.S_OK;
	}

	public int QueryStartUpToDateCheck(uint dwOptions, int[] pfSupported, int[] pfReady) {
		if((pfSupported != null) && (pfSupported.Length > 0)) pfSupported[0] = 0;
		if((pfReady != null) && (pfReady.Length > 0)) pfReady[0] = 0;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Always reports the build as not done.
	/// </summary>
	public int QueryStatus(out int pfBuildDone) {
		pfBuildDone = 0;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// S_OK is returned even when a callback cancels the build.
	/// </summary>
	public int StartBuild(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions) {
		if(BuildBegin()) {
			// The rebuild flag is read only after every callback has agreed, and the build thread
			// uses it.
			fRebuildAll = ((dwOptions & VSConstants.VS_BUILDABLEPROJECTCFGOPTS_REBUILD)!=0);
			BuildThreadProc(pIVsOutputWindowPane);
		}
		return VSConstants.S_OK;
	}

	public int StartClean(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions) {
		// Clean does no work but still sends BuildBegin and a successful BuildEnd.
		if(BuildBegin()) {
			CleanThreadProc(pIVsOutputWindowPane);
			BuildEnd(true);
		}
		return VSConstants.S_OK;
	}

	public int StartUpToDateCheck(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions) {
		// The up-to-date check runs on the calling thread, and its result is passed as the success
		// value of BuildEnd.
		if(BuildBegin()) BuildEnd(UpToDateCheckThreadProc());
		return VSConstants.S_OK;
	}

	public int Stop(int fsync) {
		WaitForThreadEnded(fsync != 0);
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Nulling the slot lets AdviseBuildStatusCallback hand the same cookie out again.
	/// </summary>
	public int UnadviseBuildStatusCallback(uint dwCookie) {
		fBuildStatusCallbacks[(int)dwCookie - 1] = null;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Returns at once without waiting.
	/// </summary>
	public int Wait(uint dwMilliseconds, int fTickWhenMessageQNotEmpty) {
		return VSConstants.S_OK;
	}
}
