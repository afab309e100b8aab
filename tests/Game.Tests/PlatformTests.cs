/*
 * Drives platform services through TestHost and checks what reaches the game: preferences storage,
 * rewarded-ad callbacks, billing results and touch input. Every test except the billing one calls
 * TestHost.Start first. Results that arrive later are observed only after TestHost.Frames or
 * Threading.Update pumps the game loop. RewardedAd.TestFill is static, so the test that raises it
 * sets it back to 0.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Android.Gms.Ads.Rewarded;
using Velleza;
using Xunit;

public class PlatformTests
{
    [Fact]
    public void StorageKeepsValueAcrossRestart()
    {
        TestHost.Start();
        Storage.Save("platformTest", 42);
        // Each Load opens the preferences file anew, as after a restart.
        Assert.Equal(42, Storage.Load<int>("platformTest"));
        // Saving null and then loading with a default of -1 must give the default, so saving null
        // leaves no value behind for the key.
        Storage.Save("platformTest", null);
        Assert.Equal(-1, Storage.Load("platformTest", -1));
    }

    [Fact]
    public void RewardedLoadWithoutFillReportsError()
    {
        TestHost.Start();
        var errors = new List<int>();
        AdAPI.Singleton.OnRewardedError = errors.Add;
        AdAPI.Singleton.LoadRewardedVideo("rewarded");
        // One frame is enough for the unfilled load to report through OnRewardedError.
        TestHost.Frames(1);
        Assert.Equal(new[] { 3 }, errors);
    }

    [Fact]
    public void FilledRewardedAdPaysRewardOnceOnDismiss()
    {
        TestHost.Start();
        bool ready = false;
        var rewards = new List<int>();
        AdAPI.Singleton.OnRewardedReady = () => ready = true;
        AdAPI.Singleton.OnRewardedDismiss = rewards.Add;
        RewardedAd.TestFill = 10;
        AdAPI.Singleton.LoadRewardedVideo("rewarded");
        TestHost.Frames(1);
        // Reset right after the load so that later tests loading without a fill are not filled by
        // this value.
        RewardedAd.TestFill = 0;
        Assert.True(ready);
        AdAPI.Singleton.ShowRewardedVideo();
        // A second show must not pay again: the list holds exactly one reward, equal to the
        // TestFill value of 10.
        AdAPI.Singleton.ShowRewardedVideo();
        Assert.Equal(new[] { 10 }, rewards);
    }

    [Fact]
    public void BillingRequestsRunOneAtATimeAndStayUnpaid()
    {
        var done = new List<string>();
        Task<Billing.Response> Track(string name, Task<Billing.Response> task)
        {
            // ExecuteSynchronously runs the continuation on whichever thread completes the task,
            // so done lists the requests in completion order.
            task.ContinueWith(t => done.Add(name), TaskContinuationOptions.ExecuteSynchronously);
            return task;
        }
        var products = Track("products", Billing.GetProducts("coins"));
        var purchase = Track("purchase", Billing.MakePurchase("coins"));
        var purchases = Track("purchases", Billing.GetPurchases());
        var consume = Track("consume", Billing.ConsumePurchase(new Billing.Purchase { ProductId = "coins", Token = "t" }));
        // Results come through the game thread, and each request starts when the one before ends.
        Assert.Empty(done);
        // One update delivers only the first result, which shows that the later requests queue
        // behind it rather than all completing together.
        Threading.Update();
        Assert.Equal(new[] { "products" }, done);
        // Pumps for at most 5000 rounds, sleeping 1 ms each, until all four requests have
        // completed.
        for (int i = 0; i < 5000 && done.Count < 4; i++)
        {
            Threading.Update();
            Thread.Sleep(1);
        }
        Assert.Equal(new[] { "products", "purchase", "purchases", "consume" }, done);
        Assert.Equal("coins", products.Result.Products[0].ProductId);
        Assert.Equal(Billing.ResponseCode.UserCancelled, purchase.Result.Code);
        Assert.Empty(purchases.Result.Purchases);
        Assert.False(consume.Result.Success);
    }

    [Fact]
    public void TouchReachesInputListeners()
    {
        TestHost.Start();
        var touches = new List<(int, float, float)>();
        Input.addPointerListener((type, x, y) => touches.Add((type, x, y)));
        TestHost.Touch(0, 10, 20);
        TestHost.Touch(2, 10, 20);
        Assert.Equal(new[] { (0, 10f, 20f), (2, 10f, 20f) }, touches);
    }
}
