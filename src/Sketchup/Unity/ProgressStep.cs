/*
 * Builds a tree of weighted progress steps. AddSubstep gives each child the parent's
 * SubStepUpdated as its callback. A leaf reports through SetProgress, and each parent passes the
 * weighted average of its children upward. For example, weights 1 and 3 at progress 1 and 0 give
 * 0.25.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Sketchup.Unity
{
	public class ProgressStep
	{
		float current;
		float weight;
		List<ProgressStep> subSteps;

		Action<float> OnProgress;

		public ProgressStep AddSubstep(float weight)
		{
			var step = new ProgressStep(SubStepUpdated);
			step.weight = weight;
			if (subSteps == null)
			{
				subSteps = new List<ProgressStep>(2);
			}
			subSteps.Add(step);
			return step;
		}

		public ProgressStep(Action<float> OnProgress)
		{
			this.OnProgress = OnProgress;
			this.weight = 1;
		}

		private void SubStepUpdated(float progress)
		{
			float weightedCurrent = 0;
			float sumWeights = 0;
			// The progress argument is ignored; each child's stored current is read directly.
			foreach (var substep in subSteps)
			{
				weightedCurrent += substep.weight * substep.current;
				sumWeights += substep.weight;
			}

			current = weightedCurrent / sumWeights;
			OnProgress?.Invoke(current);
		}

		public void SetProgress(float current)
		{
			if (subSteps != null)
			{
				return;
			}
			// Current is stored before the callback runs, because the parent's SubStepUpdated
			// reads this field.
			this.current = Mathf.Clamp01(current);
			this.OnProgress(current);
		}
	}
}
