/*
 * Exercises collusion groups on accounts the tests create, with D and E linked to C through a
 * tracked value. A Collusion group is saved, edited and deleted while CanPlayerSitWith is checked
 * for pairs inside and outside it. The second test saves an empty group, updates and saves it
 * again, and finds it by name.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System.Linq;
using PokerGameServer.UnitTests;

namespace PokerGameServer.UnitTests
{
    [TestClass]
    public class TestCollusion
    {
        /// <summary>
        /// Runs on members it creates; C referred D and E, so C is their parent and a group holding
        /// C reaches them.
        /// </summary>
        [TestMethod]
        public void CollusionCanPlay()
        {
            //arrange
            var memberA = CreateMember("A", null);
            var memberB = CreateMember("B", null);
            var memberC = CreateMember("C", null);
            // The tracked value is built from C's Id so each run gets its own. It is tracked under
            // C's username before D and E are created with the same value, and that order links
            // them to C.
            var ip = "collusion-" + memberC.Id;
            string error;
            Tracking.Track(ip, memberC.Profile.Username, null, null, out error);
            var memberD = CreateMember("D", ip);
            var memberE = CreateMember("E", ip);


            // No group is saved yet, so every pair tested here may sit together.
            Assert.IsTrue(Collusion.CanPlayerSitWith(memberA.Id, new[] { memberB.Id }));
            Assert.IsTrue(Collusion.CanPlayerSitWith(memberA.Id, new[] { memberC.Id }));
            Assert.IsTrue(Collusion.CanPlayerSitWith(memberD.Id, new[] { memberE.Id }));
            var group = this.CreateCollusionGroup(memberB, memberD);

            // The group holds B and D: E, outside it, may still sit with B, while D may not.
            Assert.IsTrue(Collusion.CanPlayerSitWith(memberE.Id, new[] { memberB.Id }));
            Assert.IsFalse(Collusion.CanPlayerSitWith(memberD.Id, new[] { memberB.Id }));

            group.Players.Add(memberC.Id);
            group.Players.Remove(memberD.Id);
            group.Save();

            // D has left, but C, D's parent, now shares the group with B, so D still may not sit
            // with B, nor with E.
            Assert.IsFalse(Collusion.CanPlayerSitWith(memberD.Id, new[] { memberB.Id }));
            Assert.IsFalse(Collusion.CanPlayerSitWith(memberD.Id, new[] { memberE.Id }));


            group.Players.Remove(memberB.Id);
            group.Save();
            // Once B leaves, nothing in the group pairs D's side with B, so sitting together is
            // allowed again.
            Assert.IsTrue(Collusion.CanPlayerSitWith(memberD.Id, new[] { memberB.Id }));


            // The group this test saved is deleted at the end.
            group.Delete();
        }

   

        private static Member CreateMember(string name, string ip)
        {
            string error;
            // Eight hex characters of a new Guid keep usernames distinct across runs; the email is
            // derived from the username.
            var username = "Collusion" + name + System.Guid.NewGuid().ToString("N").Substring(0, 8);
            return Member.CreateAccount(new MemberProfile { Username = username, Email = username + "@example.com" }, ip, out error);
        }

        private Collusion CreateCollusionGroup(params Member[] players)
        {
            var g = new Collusion();
            foreach (var m in players)
                g.Players.Add(m.Id);
            // All players are added before the single Save, so the group is stored with every one
            // of them.
            g.Save();
            return g;
        }


        /// <summary>
        /// Saves once while empty, then again after setting a name and players.
        /// </summary>
        [TestMethod]
        public void TestCreateCollusionGroup()
        {
            var g = new Collusion();
            // The first Save runs while the group has no name or players.
            g.Save();

            g.Name = "abc";
            g.Players.Add(1);
            g.Players.Add(2);
            g.Save();

            // A nonzero Id shows the group was stored.
            Assert.AreNotEqual(0, g.Id);

            // The group is looked up again through Find by its name and should carry both player
            // ids.
            var res = Collusion.Find().FirstOrDefault(c => c.Name == g.Name);
            Assert.IsNotNull(res);

            Assert.AreEqual(2, res.Players.Count);

            g.Delete();
        }
    }
}
