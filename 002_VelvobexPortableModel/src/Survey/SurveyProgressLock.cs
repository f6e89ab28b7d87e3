/*
 * Counts nested update scopes on a survey model and, when the outermost scope is disposed, saves
 * survey progress and re-evaluates score-based visibility of its controls. Each new lock
 * increments the model's update counter, and Dispose decrements it. Dispose acts only when the
 * count reaches zero and SkipUpdate is false. When the context allows background work, the update
 * is pushed onto a static stack shared by every instance and drained by one worker task; otherwise
 * it runs on the calling thread.
 */
using System;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Models.Survey;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Velvobex.Portable.Model.Survey
{
	public class SurveyProgressLock : IDisposable
	{
		private readonly SurveyModel _surveyModel;
		private readonly IClientSurveyRepository _clientSurveyRepository;
		private readonly Guid _userId;
		private readonly Guid? _customerId;
		private readonly IRepositoryContext _context;
		/// <summary>
		/// Guarded by locking UpdateQueue; true while a worker task is draining the stack.
		/// </summary>
		private static bool _backgroundUpdateRunning;
		/// <summary>
		/// Shared across all locks and models; the worker pops the newest action and clears the
		/// rest, so only the latest pending update runs.
		/// </summary>
		private static readonly Stack<Action> UpdateQueue = new Stack<Action>();

		public SurveyProgressLock(
			SurveyModel surveyModel,
			IClientSurveyRepository clientSurveyRepository,
			Guid userId,
			IRepositoryContext context,
			Guid? customerId)
		{
			_surveyModel = surveyModel;
			_clientSurveyRepository = clientSurveyRepository;
			_userId = userId;
			_context = context;
			_customerId = customerId;
			surveyModel.IncrementUpdateLock();
		}

		public bool SkipUpdate { get; set; }

		public void Dispose()
		{
			// Nested locks leave the update to the outermost Dispose; SkipUpdate suppresses it
			// even then.
			if (this._surveyModel.DecrementUpdateLock() != 0 || this.SkipUpdate)
				return;
			if (!_context.CanRunInBackground())
			{
				RunUpdate(_clientSurveyRepository, _userId, _surveyModel, _customerId);
				return;
			}
			lock (UpdateQueue)
			{
				UpdateQueue.Push(
					() => RunUpdate(_clientSurveyRepository, _userId, _surveyModel, _customerId));
				// The flag is checked and set inside the lock, so at most one worker starts; a
				// Dispose while one runs only adds its action.
				if (_backgroundUpdateRunning)
					return;
				_backgroundUpdateRunning = true;
			}
			Task.Run((Action) RunUpdatesInBackground);
		}

		private static void RunUpdatesInBackground()
		{
			try
			{
				while (true)
				{
					Action action;
					lock (UpdateQueue)
					{
						if (UpdateQueue.Count == 0)
						{
							_backgroundUpdateRunning = false;
							return;
						}
						action = UpdateQueue.Pop();
						// Older pending updates are discarded, including ones queued for other
						// survey models.
						UpdateQueue.Clear();
					}

					action();
				}
			}
			catch
			{
				// Resetting the flag lets a later Dispose start a new worker; the exception is
				// then rethrown inside the task.
				lock (UpdateQueue)
					_backgroundUpdateRunning = false;
				throw;
			}
		}

		private static void RunUpdate(
			IClientSurveyRepository clientSurveyRepository,
			Guid userId,
			SurveyModel surveyModel,
			Guid? customerId)
		{
			clientSurveyRepository.UpdateProgress(surveyModel.answerHeader, customerId);
			if (!surveyModel.answerHeader.ScoringValue.HasValue)
				return;
			var scoringValue = surveyModel.answerHeader.ScoringValue.Value;
			var visibilityChanged = false;
			int iteration = 0;
			// A visibility change shifts the score, which can change visibility again, so passes
			// repeat until the score settles, at most 20 times.
			while (iteration < 20)
			{
				int scoreDelta = 0;
				foreach (SurveyAnswerModel control in surveyModel.AllControls)
				{
					if (control.VisibleScoreMin.HasValue || control.VisibleScoreMax.HasValue)
					{
						var prev = control.Visible && !control.ParentHidden;
						var current = scoringValue >= control.VisibleScoreMin.GetValueOrDefault(int.MinValue) &&
						              scoringValue <= control.VisibleScoreMax.GetValueOrDefault(int.MaxValue);
						if (prev != current)
						{
							control.Visible = current;
							control.SetVisibility(control.answer, control, current);
							control.answer[control.answer.IsNew ? "__InsertId" : "__UpdateId"] = userId;
							control.answer.Save();
							if ((control.answer.question["ScoringEnabled"] as bool?).GetValueOrDefault(false))
							{
								var valueText = control.Value?.ToString();
								decimal answerValue;
								if ("true".Equals(valueText, StringComparison.OrdinalIgnoreCase))
									answerValue = 1M;
								else if (string.IsNullOrEmpty(valueText) || !decimal.TryParse(valueText, out answerValue))
									answerValue = 0M;

								object weightSetting = control.answer.question["ScoringWeight"];
								decimal weight;
								if (weightSetting == null || !decimal.TryParse(weightSetting.ToString(), out weight))
									weight = 1M;
								object ignoreSetting = control.answer.question["ScoringIgnoreValue"];
								decimal ignoreValue;
								if (ignoreSetting == null || !decimal.TryParse(ignoreSetting.ToString(), out ignoreValue))
									ignoreValue = 0M;
								// Example: answer "3", weight 2 and ignore value 0 give 6, so
								// showing the control adds 6 and hiding it subtracts 6; "true"
								// counts as 1 and unparsable text as 0.
								int weightedScore = answerValue == ignoreValue ? 0 : Convert.ToInt32(answerValue * weight);
								scoreDelta += weightedScore * (current ? 1 : -1);
							}

							visibilityChanged = true;
						}
					}
				}

				if (scoreDelta == 0)
					break;
				scoringValue += scoreDelta;
				iteration++;
				if (iteration == 20)
					Logger.GetLogger(typeof(SurveyProgressLock)).Error(
						new ApplicationException(
							"Survey update run hit the limit of 20. Something is wrong."),
						string.Format("Survey scoring update is doing too much. Header: {0}",
							surveyModel.answerHeader.Id));
			}

			// Progress is saved a second time only when the score changed during the passes.
			if (iteration > 0)
				clientSurveyRepository.UpdateProgress(surveyModel.answerHeader, customerId);
			if (!visibilityChanged)
				return;
			surveyModel.RefreshVisibleControls();
		}
	}
}
