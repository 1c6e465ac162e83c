/*
 * Queues per-layer optimization jobs and, in DoWork, recomputes every tile position of the layer's
 * stored stitching data, saves it, and rebuilds each acquired tile's registration details on the
 * layer. Static helpers expose the same steps for callers that already hold a data store, and let
 * one tile and its registered neighbors be repositioned. Enqueue and dequeue hooks raise layer
 * events that StitchManagerWatcher listens to. Small visitor classes gather or count jobs while
 * the base class enumerates its queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager.Properties;
using Rendario.Stitching.Algorithms;
using Rendario.Stitching.Algorithms.Positioning;
using Rendario.Stitching.Types;
using Microsoft.Extensions.Logging.Abstractions;
using EventArgs = System.EventArgs;

namespace Rendario.Applications.Perseus.StitchManager
{
	public class TileOptomizer : QueuedJobWorker<OptomizeJob>
	{
		#region Events

		/// <summary>
		/// Carries the layer whose job was just enqueued or dequeued.
		/// </summary>
		public class TileLayerProcessEventArgs : EventArgs
		{
			public TileLayerProcessEventArgs(TileLayer tileLayer)
			{
				TileLayer = tileLayer;
			}

			public TileLayer TileLayer { get; set; }
		}

		public event EventHandler<TileLayerProcessEventArgs> TileLayerEnqueued;
		public event EventHandler<TileLayerProcessEventArgs> TileLayerDequeued;

		#endregion Events

		/// <summary>
		/// Builds the position calculator for a tile set; fullReoptimization is passed true for
		/// whole-set reoptimization and false for the single-tile path.
		/// </summary>
		public delegate ITileSetPositionCalculator TileSetPositionCalculatorFactory(TileSet tileSet, TileRegistrationCollection registrations, bool fullReoptimization);

		private readonly StitchingDataStoreManager dataStoreManager;
		private readonly TileSetPositionCalculatorFactory tileSetPositionCalculatorFactory;

		public TileOptomizer(StitchingDataStoreManager dataStoreManager, TileSetPositionCalculatorFactory tileSetPositionCalculatorFactory)
		{
			this.dataStoreManager = dataStoreManager;
			this.tileSetPositionCalculatorFactory = tileSetPositionCalculatorFactory;
		}

		public void EnqueueOptomization(TileLayer tileLayer, string projectLocation)
		{
			EnqueueJob(new OptomizeJob(projectLocation, tileLayer));
		}

		public void DequeueOptomizations(TileLayer tileLayer)
		{
			// Removes every queued job for the layer, then blocks the caller until each of those
			// that was already running signals Finished.
			FindTileLayerJobsVisitor visitor = new FindTileLayerJobsVisitor(tileLayer);
			EnumerateJobs(visitor.VisitJob);
			DequeueJobs(visitor.Jobs);

			foreach (OptomizeJob optomizeJob in visitor.Jobs)
			{
				if (optomizeJob.Running)
				{
					optomizeJob.Finished.WaitOne();
				}
			}
		}

		/// <summary>
		/// Re-raises an enqueued or dequeued job as a layer event.
		/// </summary>
		protected override void OnJobEnqueued(OptomizeJob job)
		{
			TileLayerEnqueued?.Invoke(this, new TileLayerProcessEventArgs(job.TileLayer));
		}

		protected override void OnJobDequeued(OptomizeJob job)
		{
			TileLayerDequeued?.Invoke(this, new TileLayerProcessEventArgs(job.TileLayer));
		}

		public IEnumerable<OptomizeJob> GetJobsForProject(string projectLocation)
		{
			// Returns the enumerated jobs whose project location matches exactly.
			ProjectJobsCollector collector = new ProjectJobsCollector(projectLocation);
			EnumerateJobs(collector.VisitJob);
			return collector.JobsList;
		}


		/// <summary>
		/// Loads the layer's data store, creating it if absent, and reoptimizes and saves it while
		/// holding the store's SyncObject, so other holders of that lock never see a half-updated
		/// store. Any exception is logged and reported as false.
		/// </summary>
		protected override bool DoWork(OptomizeJob job)
		{
			bool result = false;
			try
			{				
				Stopwatch sw = new Stopwatch();
				sw.Start();
				StitchingDataStore data = dataStoreManager.GetStitchData(job.TileLayer, job.ProjectLocation, createIfNotPresent: true);
				lock (data.SyncObject)
				{
					Reoptomize(job.TileLayer, data, tileSetPositionCalculatorFactory);
					dataStoreManager.SaveStitchData(job.TileLayer, job.ProjectLocation, data);
				}

				result = true;
				sw.Stop();
				Log.Info($"Optomization for TileSet {job.TileLayer.DisplayName} completed in {sw.Elapsed}");
			}
			catch (Exception e)
			{
				Log.Error("Error in tile optimization", e);
			}

			return result;
		}

		public static void OptimizeSingleTileAndNeighborhood(int row, int column, StitchingDataStore data)
		{
			// Does nothing when the tile is absent; otherwise positions the tile with a calculator
			// at its default pass count, then each neighbor it has a registration with.
			if (data.TileSet.HasTile(row, column))
			{
				ITileSetPositionCalculator calc = CreateMultiPassPositionCalculator(data.TileSet, data.Registrations, false);
				Tile tile = data.TileSet.Tiles[row, column];
				calc.CalculateTilePosition(tile);
				foreach (AdjacentPosition ap in data.Registrations.GetRegisteredNeighbors(tile))
				{
					Tile tileToOptimize = data.TileSet.GetNeighbor(tile, ap);
					calc.CalculateTilePosition(tileToOptimize);
				}
			}
		}

		public static void Reoptomize(TileLayer tileLayer, StitchingDataStore data, TileSetPositionCalculatorFactory tileSetPositionCalculatorFactory = null)
		{
			// Positions are recomputed before alignment state, since that state reads each tile's
			// positioning validity.
			Reoptomize(data.TileSet, data.Registrations, tileSetPositionCalculatorFactory);
			UpdateTileAlignmentState(tileLayer, data);
		}

		internal static void Reoptomize(TileSet tileSet, TileRegistrationCollection registrations, TileSetPositionCalculatorFactory tileSetPositionCalculatorFactory = null)
		{
			// Without a factory the multi-pass calculator is used; whole-set runs always ask for
			// full reoptimization.
			if (tileSetPositionCalculatorFactory == null)
				tileSetPositionCalculatorFactory = CreateMultiPassPositionCalculator;
			ITileSetPositionCalculator calc = tileSetPositionCalculatorFactory(tileSet, registrations, true);
			calc.CalculateAllPositions();
		}

		public static ITileSetPositionCalculator CreateMultiPassPositionCalculator(TileSet tileSet, TileRegistrationCollection registrations, bool fullReoptimization)
		{
			MultiPassPositionCalculator calc = new MultiPassPositionCalculator(NullLogger<MultiPassPositionCalculator>.Instance)
			{
				TileSet = tileSet,
				TileRegistrations = registrations
			};			
			
			// Full reoptimization sets 7 passes; otherwise the calculator keeps its own default.
			if (fullReoptimization)
				calc.NumberOfPasses = 7;

			return calc;
		}

		public static void UpdateTileAlignmentState(TileLayer tileLayer, StitchingDataStore data)
		{
			// Islands are found once and shared by all tiles below.
			RegistrationIslandFinder islandFinder = new RegistrationIslandFinder(data.TileSet, data.Registrations);
			islandFinder.FindIslands();

			foreach (TileData tileData in tileLayer.Tiles)
			{
				// Tiles not acquired or missing from the tile set are skipped and keep their
				// previous details.
				if (tileData.Acquired && data.TileSet.HasTile(tileData.Row, tileData.Column))
				{
					Tile tile = data.TileSet.Tiles[tileData.Row, tileData.Column];
					UpdateTileAlignmentState(tileData, tile, data.TileSet, data.Registrations, islandFinder);
				}
			}
		}

		public static void UpdateTileAlignmentState(TileData tileData, StitchingDataStore dataStore)
		{
			// Recomputes one tile without islands, so side validity comes from neighbor positions
			// and registered neighbors are marked on the layer.
			UpdateTileAlignmentState(tileData, dataStore.TileSet.GetTile(tileData.Row, tileData.Column), dataStore.TileSet, dataStore.Registrations);
		}

		private static void UpdateTileAlignmentState(TileData tileData, Tile tile, TileSet tileSet, TileRegistrationCollection registrations, RegistrationIslandFinder islandFinder = null)
		{
			// A fresh object replaces the old details, so a tile that is not acquired ends with a
			// newly constructed details object.
			RegistrationDetails details = new RegistrationDetails();

			if (tileData.Acquired)
			{
				// A tile counts as registered when it has any registration or has no neighbors at
				// all, e.g. a lone first tile.
				details.IsRegistered = registrations.HasRegistrations(tile) || tileSet.GetNeighbors(tile).Count == 0;
				details.IsValid = tile.PositioningDetails.IsValidPosition;
				if (details.IsRegistered)
				{
					if (tile.PositioningDetails.RequiresManualCorrection)
						details.RequiresManualCorrection = true;

					// All four sides start valid; the checks below can only clear left and top, so
					// right and bottom stay true.
					details.RightRegistrationIsValid = true;
					details.BottomRegistrationIsValid = true;
					details.TopRegistrationIsValid = true;
					details.LeftRegistrationIsValid = true;

					if (islandFinder != null)
						UpdateTileAlignmentStateBasedOnIslands(tile, tileSet, islandFinder, details);
					else
						UpdateTileAlignmentStateBasedOnRegistrations(tileData, tile, tileSet, registrations, details);
				}
			}

			tileData.RegistrationDetails = details;
		}

		/// <summary>
		/// For a given tile, check the left or top neighbors to see if they are not included in the same island, update the appropriate valid registration boolean on the tile
		/// </summary>
		/// <param name="tile">Tile that is being checked</param>
		/// <param name="tileSet">TileSet that contains the tiles</param>
		/// <param name="islandFinder">IslandFinder</param>
		/// <param name="details">RegistrationDetails object for the tile that is to be updated based on the check</param>
		private static void UpdateTileAlignmentStateBasedOnIslands(Tile tile, TileSet tileSet, RegistrationIslandFinder islandFinder, RegistrationDetails details)
		{
			// Only left and top are checked, so each adjacent pair is judged once, from its right
			// or lower tile; a neighbor in a different island clears that side's flag.
			Tile leftNeighborTile = tileSet.TryGetNeighbor(tile, AdjacentPosition.Left);
			if (leftNeighborTile != null)
			{
				if (islandFinder.GetIslandForTile(tile) != islandFinder.GetIslandForTile(leftNeighborTile))
				{
					details.LeftRegistrationIsValid = false;
				}
			}

			Tile topNeighborTile = tileSet.TryGetNeighbor(tile, AdjacentPosition.Top);
			if (topNeighborTile != null)
			{
				if (islandFinder.GetIslandForTile(tile) != islandFinder.GetIslandForTile(topNeighborTile))
				{
					details.TopRegistrationIsValid = false;
				}
			}
		}

		/// <param name="tileData">Used to mark registered neighbor TileDatas</param>
		/// <param name="tileSet">TileSet that contains the tile</param>
		/// <param name="registrations">TileRegistrations that contains the Registrations</param>
		/// <param name="details">RegistrationDetails of the tile</param>
		private static void UpdateTileAlignmentStateBasedOnRegistrations(TileData tileData, Tile tile, TileSet tileSet, TileRegistrationCollection registrations, RegistrationDetails details)
		{
			// A left or top registration makes that side's validity follow the neighbor's position
			// validity and marks the neighbor's TileData as registered, since the registration
			// links both tiles. The column and row guards keep the index at zero or above.
			if (registrations.ContainsRegistration(tile, AdjacentPosition.Left))
			{
				Tile left = tileSet.GetNeighbor(tile, AdjacentPosition.Left);
				details.LeftRegistrationIsValid = left.PositioningDetails.IsValidPosition;

				if (tileData.Column > 0)
				{
					TileData td = tileData.TileLayer.Tiles[tileData.Column - 1, tileData.Row];
					if (td?.RegistrationDetails != null)
						td.RegistrationDetails.IsRegistered = true;
				}
			}

			if (registrations.ContainsRegistration(tile, AdjacentPosition.Top))
			{
				Tile top = tileSet.GetNeighbor(tile, AdjacentPosition.Top);
				details.TopRegistrationIsValid = top.PositioningDetails.IsValidPosition;

				if (tileData.Row > 0)
				{
					TileData td = tileData.TileLayer.Tiles[tileData.Column, tileData.Row - 1];
					if (td?.RegistrationDetails != null)
						td.RegistrationDetails.IsRegistered = true;
				}
			}
		}

		/// <summary>
		/// Collects jobs whose layer equals the given one, for DequeueOptomizations.
		/// </summary>
		private class FindTileLayerJobsVisitor
		{
			private readonly TileLayer tileLayer;

			public List<OptomizeJob> Jobs { get; private set; }

			public FindTileLayerJobsVisitor(TileLayer tileLayer)
			{
				this.tileLayer = tileLayer;
				Jobs = new List<OptomizeJob>();
			}

			public void VisitJob(OptomizeJob job)
			{
				if (job.TileLayer == tileLayer)
				{
					Jobs.Add(job);
				}
			}
		}

		/// <summary>
		/// Counts jobs for the given layer during enumeration.
		/// </summary>
		private class TileLayerCounterVisitor
		{
			private readonly TileLayer tileLayer;

			public int Count { get; private set; }

			public TileLayerCounterVisitor(TileLayer tileLayer)
			{
				this.tileLayer = tileLayer;
				Count = 0;
			}

			public void VisitJob(OptomizeJob job)
			{
				if (job.TileLayer == tileLayer)
				{
					Count++;
				}
			}
		}

		/// <summary>
		/// Matches by string equality on project location, which is ordinal and case-sensitive.
		/// </summary>
		private class ProjectJobsCollector
		{
			private readonly string projectLocation;

			public List<OptomizeJob> JobsList { get; private set; }

			public ProjectJobsCollector(string projectLocation)
			{
				JobsList = new List<OptomizeJob>();
				this.projectLocation = projectLocation;
			}

			public void VisitJob(OptomizeJob job)
			{
				if (job.ProjectLocation == projectLocation)
				{
					JobsList.Add(job);
				}
			}
		}
	}
}
