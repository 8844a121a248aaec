/*
 * Tests the player's save and the rules that change it through the static services a session uses:
 * Wallet grants, PlayerDataService holds and reloads the data, and Shop, MatchTicket,
 * MatchRewardTracker and DailyTasks read and change it. Each test opens a Play, whose DataDir
 * holds the save file. It then calls PlayerDataService.Reload to read that file again, so an
 * assertion after a reload shows what reached disk. Clocks are lambdas over a local DateTime, so
 * changing that variable moves the day the rules see.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ElteRel.Game;
using ElteRel.Progression;
using UnityEngine;
using Xunit;

namespace ElteRel.Tests
{
    /// <summary>
    /// The rules the player's save rests on: its file (load, save, backup, quarantine, newer builds),
    /// its repairs, match and friend rewards, daily tasks and the shop against the wallet.
    /// </summary>
    public class ProgressionRulesTests
    {
        /// <summary>
        /// Main save path in the session's data folder; the tests write, delete and lock this file
        /// directly to set up each load case.
        /// </summary>
        static string SaveFile(Play play) => Path.Combine(play.DataDir, "elterel-player.json");

        [Fact]
        public void SaveIsReadBackAndItsBackupCoversAnInterruptedWrite()
        {
            using var play = new Play();
            // Each grant is saved at once, so there are two writes: afterwards the file holds 700
            // and the backup holds the first write's 500, which the last assertion reads back.
            Assert.True(Wallet.GrantGold(500, "test"));
            Assert.True(Wallet.GrantGold(200, "test"));

            PlayerDataService.Reload();
            Assert.Equal(700, PlayerDataService.Data.gold);
            Assert.Null(PlayerDataService.LoadWarning);

            // A write cut between File.Replace's two steps leaves only the previous file, as the backup.
            File.Delete(SaveFile(play));
            PlayerDataService.Reload();
            Assert.Equal(500, PlayerDataService.Data.gold);
        }

        [Fact]
        public void DamagedSaveIsKeptAsideAndReplacedByANewProfile()
        {
            using var play = new Play();
            Wallet.GrantGold(300, "test");
            const string garbled = "{\"gold\": 9, oops";
            File.WriteAllText(SaveFile(play), garbled);

            PlayerDataService.Reload();
            Assert.Contains("damaged", PlayerDataService.LoadWarning);
            // The unparsable file yields a fresh profile: no gold and the starting cue, not the 9
            // gold named in the text.
            Assert.Equal(0, PlayerDataService.Data.gold);
            Assert.Equal(ItemCatalog.Ids.BalancedCue, PlayerDataService.Data.equippedCue);
            // The damaged file is kept under a name with a corrupt- suffix; exactly one such copy
            // must exist, holding the garbled text unchanged.
            var kept = Assert.Single(Directory.GetFiles(play.DataDir, "elterel-player.json.corrupt-*"));
            Assert.Equal(garbled, File.ReadAllText(kept));

            // The new profile was written over the damaged file.
            PlayerDataService.Reload();
            Assert.Null(PlayerDataService.LoadWarning);
        }

        [Fact]
        public void SaveThatCannotBeReadIsLeftAsItIs()
        {
            using var play = new Play();
            Wallet.GrantGold(300, "test");
            string saved = File.ReadAllText(SaveFile(play));

            // Another program holds the file: this session starts fresh and writes nothing over it.
            using (new FileStream(SaveFile(play), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                PlayerDataService.Reload();
                Assert.Contains("could not be read", PlayerDataService.LoadWarning);
                // This grant changes memory only: the file is unchanged after the lock ends, and a
                // reload still gives 300, not 400.
                Wallet.GrantGold(100, "test");
            }
            Assert.Equal(saved, File.ReadAllText(SaveFile(play)));
            PlayerDataService.Reload();
            Assert.Equal(300, PlayerDataService.Data.gold);
        }

        [Fact]
        public void SaveFromANewerBuildIsUsedButNeverOverwritten()
        {
            using var play = new Play();
            Assert.NotNull(PlayerDataService.Data);
            const string newer = "{\"version\": 2, \"gold\": 300}";
            File.WriteAllText(SaveFile(play), newer);

            PlayerDataService.Reload();
            Assert.Contains("newer version", PlayerDataService.LoadWarning);
            Assert.Equal(300, PlayerDataService.Data.gold);
            Assert.True(Wallet.GrantGold(100, "test"));
            Assert.Equal(400, PlayerDataService.Data.gold);
            // The grant raised gold to 400 in memory, but the file keeps the exact text written
            // above.
            Assert.Equal(newer, File.ReadAllText(SaveFile(play)));
        }

        [Fact]
        public void LoadRepairsABrokenSaveAndWritesTheRepair()
        {
            using var play = new Play();
            Assert.NotNull(PlayerDataService.Data);
            // Every field here breaks a rule: a negative balance, premium past the cap, duplicate
            // and empty cue ids, an unowned equipped cue, item stacks past the cap or without id,
            // more wins than games, difficulty 7, an unknown task kind and an unfit name.
            File.WriteAllText(SaveFile(play), @"{
                ""version"": 1, ""gold"": -5, ""premium"": 2000000000,
                ""ownedCues"": [""cue.power"", ""cue.power"", """"], ""equippedCue"": ""cue.dragon"",
                ""consumables"": [{""id"": ""item.ability_shield"", ""count"": 60}, {""id"": ""item.ability_shield"", ""count"": 50}, {""id"": """", ""count"": 3}],
                ""stats"": [{""difficulty"": 0, ""played"": 2, ""won"": 5}, {""difficulty"": 7, ""played"": 1, ""won"": 1}],
                ""dailyTasks"": [{""kind"": 99, ""target"": 0, ""progress"": 5}],
                ""displayName"": ""  Bob\u0001 the very long named player""
            }");

            PlayerDataService.Reload();
            // Repairs aren't a load failure: no warning, and the repaired profile is written back,
            // as the file read next shows.
            Assert.Null(PlayerDataService.LoadWarning);
            var onDisk = JsonUtility.FromJson<PlayerData>(File.ReadAllText(SaveFile(play)));
            foreach (var d in new[] { PlayerDataService.Data, onDisk })
            {
                // -5 gold becomes 0 and premium is cut to MaxBalance; the cue list loses the
                // duplicate and the empty id and gets the starting cue first; cue.dragon, not
                // owned, gives way to it.
                Assert.Equal(0, d.gold);
                Assert.Equal(PlayerData.MaxBalance, d.premium);
                Assert.Equal(new List<string> { ItemCatalog.Ids.BalancedCue, ItemCatalog.Ids.PowerCue }, d.ownedCues);
                Assert.Equal(ItemCatalog.Ids.BalancedCue, d.equippedCue);
                Assert.Contains(ItemCatalog.Ids.PowerShot, d.unlockedAbilities);
                // Shield stacks of 60 and 50 merge into one held at 99; the stack with an empty id
                // is dropped.
                Assert.Equal(new ItemCount(ItemCatalog.Ids.Shield, 99), Assert.Single(d.consumables));
                var stats = Assert.Single(d.stats);
                // The difficulty 7 row is dropped and the other row's 5 wins are cut to its 2
                // games.
                Assert.Equal((0, 2, 2), (stats.difficulty, stats.played, stats.won));
                var task = Assert.Single(d.dailyTasks);
                // Kind 99 becomes PlayMatches, target 0 is raised to 1 and progress 5 is cut to
                // that target.
                Assert.Equal((DailyTaskKind.PlayMatches, 1, 1), (task.Kind, task.target, task.progress));
                // Leading spaces and the control character go, then the name is cut to its first
                // 20 characters.
                Assert.Equal("Bob the very long na", d.displayName);
            }
        }

        [Fact]
        public void MrPoolRewardFollowsTheLevelsRangeAndTheBotsBallsLeft()
        {
            // Hard pays 200 to 500 Gold for a win, by the bot's balls left: none gives 200, 12 is
            // more than the 7/7 the breakdown counts and gives 500, and 3 lands between at 329. A
            // loss pays nothing.
            Assert.Equal(200, MatchRewardRules.Calculate(Difficulty.Hard, MatchResult.Win, 0));
            Assert.Equal(329, MatchRewardRules.Calculate(Difficulty.Hard, MatchResult.Win, 3));
            Assert.Equal(500, MatchRewardRules.Calculate(Difficulty.Hard, MatchResult.Win, 12));
            Assert.Equal(0, MatchRewardRules.Calculate(Difficulty.Hard, MatchResult.Loss, 3));
            Assert.Equal("Hard win (200–500 Gold): bot had 7/7 balls left = 500",
                MatchRewardRules.Breakdown(DifficultyConfig.Get(Difficulty.Hard), MatchResult.Win, 12));
            Assert.Equal("Hard: losses pay no Gold", MatchRewardRules.Breakdown(DifficultyConfig.Get(Difficulty.Hard), MatchResult.Draw, 3));

            var club = new DifficultyProfile { displayName = "Club", winRewardMin = 100, winRewardMax = 400, lossReward = 25 };
            Assert.Equal(25, MatchRewardRules.Calculate(club, MatchResult.Loss, 3));
            Assert.Equal("Club loss: 25", MatchRewardRules.Breakdown(club, MatchResult.Loss, 3));
        }

        [Fact]
        public void MatchTicketPaysOnceAfterAHumanShotAndNeverWhenVoided()
        {
            using var play = new Play();
            var ticket = new MatchTicket("match-1");
            Assert.Equal(RewardStatus.NotEligible, ticket.Redeem(300, out int granted));
            ticket.HumanShots = 1;
            Assert.Equal(RewardStatus.Granted, ticket.Redeem(300, out granted));
            Assert.Equal(300, granted);
            Assert.Equal(RewardStatus.AlreadyClaimed, ticket.Redeem(300, out granted));
            Assert.Equal(0, granted);

            // The settled id is in the save, so a new ticket for the same match is refused after a restart.
            PlayerDataService.Reload();
            // The reload cleared memory, so this refusal comes from the match id settled in the
            // save.
            Assert.Equal(RewardStatus.AlreadyClaimed, new MatchTicket("match-1") { HumanShots = 1 }.Redeem(300, out _));
            var abandoned = new MatchTicket("match-2") { HumanShots = 4 };
            abandoned.Void();
            Assert.Equal(RewardStatus.NotEligible, abandoned.Redeem(300, out _));

            var d = PlayerDataService.Data;
            Assert.Equal((300L, 300L, 1), (d.gold, d.lifetimeGoldEarned, d.matchesRewarded));
        }

        [Fact]
        public void FriendWinsPayOnTheirCurveFiveTimesADayPerOpponent()
        {
            using var play = new Play();
            var now = new DateTime(2026, 3, 10, 20, 0, 0);
            // The limit reads the day from this lambda; it captures now, so reassigning now below
            // moves time.
            FriendRewardLimit.Clock = () => now;

            Assert.Equal(829, MatchRewardTracker.FriendReward(FriendDifficulty.Hard, MatchResult.Win, 3, 3, "Ann").amount);
            Assert.Equal(70, MatchRewardTracker.FriendReward(FriendDifficulty.Easy, MatchResult.Win, 5, 0, "Ann").amount);
            Assert.Equal(300, MatchRewardTracker.FriendReward(FriendDifficulty.Medium, MatchResult.Win, 5, 12, "Ann").amount);
            var loss = MatchRewardTracker.FriendReward(FriendDifficulty.Hard, MatchResult.Loss, 9, 3, "Ann");
            Assert.Equal(0, loss.amount);
            Assert.Contains("only wins pay", loss.breakdown);
            // 2 in the third argument is refused as too short, while 3 in the calls above pays.
            var quick = MatchRewardTracker.FriendReward(FriendDifficulty.Hard, MatchResult.Win, 2, 3, "Ann");
            Assert.Equal(0, quick.amount);
            Assert.Contains("too short", quick.breakdown);

            // The allowance is per opponent, whatever the case and spaces of the name.
            for (int i = 0; i < 5; i++) FriendRewardLimit.Record(i % 2 == 0 ? "Ann" : " ANN ");
            // Five records under spellings differing only in case and outer spaces use up Ann's
            // allowance, so "ann" is refused while Bob is still paid.
            var spent = MatchRewardTracker.FriendReward(FriendDifficulty.Hard, MatchResult.Win, 3, 3, "ann");
            Assert.Equal(0, spent.amount);
            Assert.Contains("used up", spent.breakdown);
            Assert.Equal(829, MatchRewardTracker.FriendReward(FriendDifficulty.Hard, MatchResult.Win, 3, 3, "Bob").amount);

            now = now.AddHours(5);   // past midnight
            // 20:00 plus five hours is 01:00 the next day, so Ann is paid again.
            Assert.Equal(829, MatchRewardTracker.FriendReward(FriendDifficulty.Hard, MatchResult.Win, 3, 3, "Ann").amount);
        }

        [Fact]
        public void DailyCardPaysAGemPerTaskOnceAndIsRedrawnTheNextDay()
        {
            using var play = new Play();
            var now = new DateTime(2026, 3, 10, 22, 30, 0);
            DailyTasks.Clock = () => now;
            int completed = 0, allDone = 0;
            DailyTasks.TaskCompleted += _ => completed++;
            DailyTasks.AllCompleted += () => allDone++;

            var card = new List<DailyTask>(DailyTasks.Current);
            Assert.Equal(DailyTasks.TaskCount, card.Count);
            var kinds = new HashSet<DailyTaskKind>();
            // Each task starts at 0, and HashSet.Add returning false would expose a repeated kind.
            foreach (var t in card) { Assert.True(kinds.Add(t.Kind)); Assert.Equal(0, t.progress); }
            Assert.Equal(TimeSpan.FromMinutes(90), DailyTasks.UntilReset);

            // A kind that isn't on the card changes nothing.
            foreach (DailyTaskKind k in Enum.GetValues(typeof(DailyTaskKind)))
                if (!kinds.Contains(k)) { DailyTasks.Report(k, 5); break; }
            Assert.Equal(0, DailyTasks.DoneCount);

            var first = card[0];
            if (first.target > 1)
            {
                DailyTasks.Report(first.Kind, first.target - 1);
                Assert.Equal(0, DailyTasks.DoneCount);
            }
            // Reports past the target, 50 and then 1 more, leave progress at the target and pay
            // the gem once.
            DailyTasks.Report(first.Kind, 50);
            DailyTasks.Report(first.Kind, 1);
            Assert.Equal(first.target, DailyTasks.Current[0].progress);
            Assert.Equal((1, 1L), (DailyTasks.DoneCount, PlayerDataService.Data.premium));
            Assert.False(DailyTasks.AllDone);

            // Reporting every task, the first again, completes the other two; after Reload the
            // counts and 3 gems remain, so they were saved.
            foreach (var t in card) DailyTasks.Report(t.Kind, t.target);
            PlayerDataService.Reload();
            Assert.Equal((3, 3L), (DailyTasks.DoneCount, PlayerDataService.Data.premium));
            Assert.True(DailyTasks.AllDone);
            // Three completions, not four: the finished first task doesn't fire again, and
            // AllCompleted fires once.
            Assert.Equal((3, 1), (completed, allDone));

            // 22:30 plus two hours is 00:30 the next day: a new card with nothing done, while the
            // gems already earned stay in the balance.
            now = now.AddHours(2);
            Assert.Equal(0, DailyTasks.DoneCount);
            Assert.False(DailyTasks.AllDone);
            Assert.Equal(3L, PlayerDataService.Data.premium);
        }

        [Fact]
        public void ShopSpendsTheWalletToGrantAndEquipsOnlyWhatIsOwned()
        {
            using var play = new Play();
            string cue = ItemCatalog.Ids.PrecisionCue;
            var r = Shop.Buy(cue);
            Assert.Equal(PurchaseStatus.InsufficientFunds, r.Status);
            Assert.False(Shop.Owns(cue));

            Wallet.GrantGold(2000, "test");
            r = Shop.Buy(cue);
            Assert.Equal(PurchaseStatus.Purchased, r.Status);
            // 2000 Gold minus the price leaves 800, so this cue costs 1200.
            Assert.Equal(800, r.BalanceAfter);
            Assert.True(Shop.Owns(cue));
            Assert.Contains(ItemCatalog.Ids.PrecisionAim, PlayerDataService.Data.unlockedAbilities);
            Assert.Equal(PurchaseStatus.AlreadyOwned, Shop.Buy(cue).Status);
            Assert.False(Shop.IsEquipped(cue));

            Assert.Equal(PurchaseStatus.Equipped, Shop.Equip(cue).Status);
            Assert.Equal(PurchaseStatus.NotOwned, Shop.Equip(ItemCatalog.Ids.SpinCue).Status);
            PlayerDataService.Reload();
            Assert.True(Shop.IsEquipped(cue));
            Assert.Equal(800, PlayerDataService.Data.gold);

            // Consumables stack up to the catalog's limit; a full stack is refused before the price.
            Assert.Equal(PurchaseStatus.Purchased, Shop.Buy(ItemCatalog.Ids.Shield).Status);
            Assert.Equal(1, PlayerDataService.Data.Count(ItemCatalog.Ids.Shield));
            // A full stack and an empty wallet at once: InventoryFull rather than
            // InsufficientFunds shows the stack is checked before the price.
            PlayerDataService.Mutate(d => { d.SetCount(ItemCatalog.Ids.Shield, 99); d.gold = 0; return true; });
            Assert.Equal(PurchaseStatus.InventoryFull, Shop.Buy(ItemCatalog.Ids.Shield).Status);
        }

        [Fact]
        public void ShopRefusesWhatIsNotForSaleAndPremiumIsNeverGranted()
        {
            using var play = new Play();
            Wallet.GrantGold(100000, "test");
            // With gold to spare, each refusal comes from the item: the starting cue isn't sold,
            // the anchor cue is locked, and an unknown id is reported as such.
            Assert.Equal(PurchaseStatus.NotForSale, Shop.Buy(ItemCatalog.Ids.BalancedCue).Status);
            var locked = Shop.Buy(ItemCatalog.Ids.AnchorCue);
            Assert.Equal(PurchaseStatus.NotForSale, locked.Status);
            Assert.Contains("locked", locked.Message);
            Assert.Equal(PurchaseStatus.UnknownItem, Shop.Buy("cue.nothing").Status);

            var gems = Shop.Buy(ItemCatalog.Ids.ChronoCue);
            // ChronoCue is priced in Gems, and the player has none, whatever the gold.
            Assert.Equal(PurchaseStatus.InsufficientFunds, gems.Status);
            Assert.Contains("Gems", gems.Message);
            // This grant returns false and leaves premium at 0; gold untouched shows that no
            // refused buy took any.
            Assert.False(Wallet.GrantPremiumFromTrustedSource(100, "receipt"));
            Assert.Equal(0, PlayerDataService.Data.premium);
            Assert.Equal(100000, PlayerDataService.Data.gold);
        }
    }
}
