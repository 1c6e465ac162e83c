/*
 * Tracks tile registration and optimization progress per tile layer and shows it as background job
 * tasks. Job enqueue and dequeue events from the registrar and optimizer create or refresh a
 * layer's task, whose progress is the ratio of registered tiles. Layer-dequeue events and a change
 * of the director's current job run FinishRegistrationTask on the thread pool. A finished layer's
 * task is completed once neither worker holds jobs for it, or, while the layer is still being
 * acquired, later on a director state change. The task dictionary and the finished-layer list are
 * read and changed under a lock on registrationTasks.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces.Services;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Rendario.Applications.Perseus.StitchManager
{
	partial class StitchManagerWatcher
	{
		/// <summary>
		/// Holds the watcher created by StartWatching, so it and its event subscriptions stay
		/// referenced.
		/// </summary>
		static StitchManagerWatcher instance;
		/// <summary>
		/// Keyed by layer; these collections are touched from event handlers and background tasks
		/// under a lock on registrationTasks.
		/// </summary>
		private Dictionary<TileLayer, IJobTask> registrationTasks = new Dictionary<TileLayer, IJobTask>();
		private List<TileLayer> layersWithFinishedRegistration = new List<TileLayer>();
		private readonly ITileRegistrar registrar;
		private readonly TileOptomizer optomizer;

		/// <summary>
		/// Both services are looked up on every access rather than cached.
		/// </summary>
		private IAcquisitionJobDirector jobDirector => MapsServices.GetService<IAcquisitionJobDirector>();
		private IJobTaskService jobTaskService => MapsServices.GetService<IJobTaskService>();

		public static void StartWatching(ITileRegistrar registrar, TileOptomizer optomizer)
		{
			instance = new StitchManagerWatcher(registrar, optomizer);
		}

		public StitchManagerWatcher(ITileRegistrar registrar, TileOptomizer optomizer)
		{
			this.optomizer = optomizer;
			this.registrar = registrar;

			// The director is always used, while the registrar and optimizer may each be null and
			// are then not watched.
			jobDirector.CurrentJobChanged += JobDirector_CurrentJobChanged;

			if (registrar != null)
			{
				registrar.TileLayerDequeued += registrar_TileLayerProcessEnd;
				registrar.JobEnqueued += registrar_JobChanged;
				registrar.JobDequeued += registrar_JobChanged;
			}

			if (optomizer != null)
			{
				optomizer.TileLayerDequeued += optomizer_TileLayerProcessEnd;
				optomizer.JobEnqueued += optomizer_JobChanged;
				optomizer.JobDequeued += optomizer_JobChanged;
			}
		}

		void JobDirector_CurrentJobChanged(object sender, CurrentJobChangedEventArgs e)
		{
			// Only when the job that just stopped being current is an acquisition job; each
			// watched layer that job contains is finished on the thread pool, which takes this
			// lock itself.
			if (e.LastJob != null && e.LastJob is IAcquisitionJob job)
			{
				lock (registrationTasks)
				{
					foreach (TileLayer tileLayer in registrationTasks.Keys)
					{
						if (job.Contains(tileLayer.Guid))
						{
							Task.Factory.StartNew(() => FinishRegistrationTask(tileLayer));
						}
					}
				}
			}
		}

		void optomizer_TileLayerProcessEnd(object sender, TileOptomizer.TileLayerProcessEventArgs e)
		{
			Task.Factory.StartNew(() => FinishRegistrationTask(e.TileLayer));
		}

		void registrar_TileLayerProcessEnd(object sender, TileLayerProcessEventArgs e)
		{
			Task.Factory.StartNew(() => FinishRegistrationTask(e.TileLayer));
		}

		void optomizer_JobChanged(object sender, EventArgs<OptomizeJob> e)
		{
			// Optimizer jobs carry no tile, so the activity text falls back to the optimization
			// message.
			UpdateRegistrationTask(e.Data.TileLayer, null);
		}

		void registrar_JobChanged(object sender, EventArgs<TileRegistrationJob> e)
		{
			UpdateRegistrationTask(e.Data.TileLayer, e.Data.TileData);
		}

		void FinishRegistrationTask(TileLayer tileLayer)
		{
			lock (registrationTasks)
			{
				registrationTasks.TryGetValue(tileLayer, out IJobTask task);

				if (task != null)
				{
					// When the layer is not being acquired, complete the task now if no jobs
					// remain; otherwise list the layer and subscribe UpdateTasksState once for it,
					// deferring completion to director state changes.
					if (!IsLayerBeingAcquired(tileLayer))
					{
						// do simple cleanup
						if (GetJobCount(tileLayer) == 0)
						{
							SetJobTaskToFinished(task);
						}
					}
					else
					{
						if (!layersWithFinishedRegistration.Contains(tileLayer))
						{
							layersWithFinishedRegistration.Add(tileLayer);
							jobDirector.StateChanged += UpdateTasksState;
						}
					}
				}
			}
		}

		/// <summary>
		/// On each director state change, completes listed layers whose jobs are all gone; each
		/// such layer removes the one subscription added for it, so the handler detaches after the
		/// last. ToList lets the loop remove from the list it walks.
		/// </summary>
		void UpdateTasksState(object sender, System.EventArgs eventArgs)
		{
			lock (registrationTasks)
			{
				foreach (TileLayer tileLayer in layersWithFinishedRegistration.ToList())
				{
					registrationTasks.TryGetValue(tileLayer, out IJobTask task);

					if (task != null && GetJobCount(tileLayer) == 0)
					{
						SetJobTaskToFinished(task);
						layersWithFinishedRegistration.Remove(tileLayer);
						jobDirector.StateChanged -= UpdateTasksState;
					}
				}
			}
		}

		/// <summary>
		/// Counts jobs still held by either worker for this layer; a null worker adds nothing.
		/// </summary>
		private int GetJobCount(TileLayer tileLayer)
		{
			int jobCount = 0;
			registrar?.EnumerateJobs(job => { if (job.TileLayer == tileLayer) jobCount++; });
			optomizer?.EnumerateJobs(job => { if (job.TileLayer == tileLayer) jobCount++; });
			return jobCount;
		}

		private void SetJobTaskToFinished(IJobTask task)
		{
			task.CurrentActivityDescription = null;
			task.Progress = 1.0;
			task.State = JobState.Completed;
		}

		/// <summary>
		/// Creates the layer's task on its first job event and registers it as a background task
		/// for the layer; later events reuse it and can set a completed task back to Active.
		/// </summary>
		void UpdateRegistrationTask(TileLayer tileLayer, TileData tileData)
		{
			IJobTask task;
			lock (registrationTasks)
			{
				registrationTasks.TryGetValue(tileLayer, out task);

				if (task == null)
				{
					task = jobTaskService.CreateTask();
					registrationTasks.Add(tileLayer, task);
					task.DisplayName = "Tile registration";
					task.CurrentActivityDescription = "";
					jobTaskService.AddBackgroundLayerTask(Adapters.CreateAdapter(tileLayer), task);
				}
			}

			uint tilesSpecified = 0;
			uint tilesNotRegistered = 0;
			uint tilesRegistered = 0;
			uint tilesAcquired = 0;
			uint tilesInQueue = 0;

			foreach (TileData data in tileLayer.Tiles)
			{
				tilesSpecified++;
				if (data.Acquired && !data.Queued) tilesAcquired++;

				if (data.Queued) tilesInQueue++;

				// Only acquired or queued tiles enter the registered and not-registered tallies.
				if (data.Acquired || data.Queued)
					if (!data.RegistrationDetails.IsRegistered)
						tilesNotRegistered++;

				if (data.Acquired || data.Queued)
					if (data.RegistrationDetails.IsRegistered)
						tilesRegistered++;
			}

			if (tilesSpecified == 1 && tilesAcquired == 1)
			{
				// If only the 1st tile is acquired, we are not technically "registered" but the progress bar should show at 100%
				// There are no other tiles to register against so any optimization is trivial - just job done
				tilesRegistered = 1;
				tilesNotRegistered = 0;
			}

			// Example: 3 registered and 1 not gives 0.75. With no acquired or queued tiles the
			// progress is 0, so the task stays active.
			task.Progress = tilesRegistered + tilesNotRegistered == 0 ? 0 : (double)tilesRegistered / (tilesRegistered + tilesNotRegistered);
			// Only a full ratio marks the task Completed, e.g. 4 of 4 registered.
			task.State = task.Progress < 1 ? JobState.Active : JobState.Completed;
			if (tileData != null)
			{
				task.CurrentActivityDescription = $"Processing tile ({tileData.Column},{tileData.Row})...";
			}
			else
			{
				task.CurrentActivityDescription = "Optimization...";
			}
		}
	}
}
