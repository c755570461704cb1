using System;
using Derelicts;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	// The engine and the tween manager are global, so these run alone.
	[CollectionDefinition("TweenFlow", DisableParallelization = true)]
	public class TweenFlowCollection { }

	[Collection("TweenFlow")]
	public class TweenFlowTests : IDisposable
	{
		public TweenFlowTests() => Engine.Reset();

		public void Dispose() => Engine.Reset();

		[Fact]
		public void LoadingScreenFadesInAndOutAndCallsBackWhenEachFadeEnds()
		{
			var go = new GameObject("LoadingScreen");
			var canvas = go.AddComponent<Canvas>();
			var group = go.AddComponent<CanvasGroup>();
			var screen = go.AddComponent<LoadingScreen>();
			screen.loadingText = new GameObject("LoadingText");
			screen.ShowLoadingText(false);

			int shown = 0;
			screen.Show(true, () => shown++, 1f);
			Assert.True(screen.IsVisible);
			Engine.RunSeconds(0.5f);
			Assert.Equal(0, shown);
			Assert.InRange(group.alpha, 0.1f, 0.99f);
			Engine.RunSeconds(0.6f);
			Assert.Equal(1, shown);
			Assert.Equal(1f, group.alpha);

			// Hiding: still visible during the fade; at its end the canvas is off and the text is back on.
			bool hidden = false;
			screen.Show(false, () => hidden = true, 0.5f);
			Engine.RunSeconds(0.25f);
			Assert.True(screen.IsVisible);
			Assert.False(hidden);
			Assert.True(Engine.RunUntil(() => hidden, 60));
			Assert.False(screen.IsVisible);
			Assert.False(canvas.enabled);
			Assert.Equal(0f, group.alpha);
			Assert.True(screen.loadingText.activeSelf);
			Assert.Equal(1, shown);
		}
	}
}
