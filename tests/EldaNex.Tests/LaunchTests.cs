/*
 * Checks the launch screen: when its animation ends, MainView becomes the root of a
 * NavigationPage, and tapping the animation skips straight to MainView without a later second
 * handover.
 */
using System.Threading.Tasks;
using EldaNex.Host;
using EldaNex.Views;
using Lottie.Forms;
using Xamarin.Forms;
using Xunit;

namespace EldaNex.Tests
{
    [Collection("app")]
    public class LaunchTests
    {
        [Fact]
        public async Task LauncherHandsOverToMainViewWhenItsAnimationEnds()
        {
            using var phone = Phone.Start();
            Assert.IsType<LauncherView>(phone.CurrentPage);

            var main = await phone.WaitForPageAsync<MainView>();

            Assert.IsType<NavigationPage>(phone.App.MainPage);
            Assert.Same(main, ((NavigationPage)phone.App.MainPage).RootPage);
        }

        [Fact]
        public async Task TappingTheLaunchAnimationSkipsIt()
        {
            // PlaybackTime is static, so it is raised to two seconds here to leave time for the
            // tap, and restored in finally for other tests.
            var playbackTime = AnimationView.PlaybackTime;
            AnimationView.PlaybackTime = System.TimeSpan.FromSeconds(2);
            try
            {
                using var phone = Phone.Start();
                await phone.SettleAsync();
                Assert.IsType<LauncherView>(phone.CurrentPage);

                // The animation is tapped by its file name.
                phone.Tap("LorsaniaAnimationLaunch.json");
                var main = await phone.WaitForPageAsync<MainView>();

                // The skipped animation stops with its page, so its end replaces nothing.
                await Task.Delay(AnimationView.PlaybackTime * 2);
                await phone.SettleAsync();
                // MainView must still be the current page after twice the playback time.
                Assert.Same(main, phone.CurrentPage);
            }
            finally
            {
                AnimationView.PlaybackTime = playbackTime;
            }
        }
    }
}
