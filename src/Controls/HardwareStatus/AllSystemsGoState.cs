/*
 * Supplies a fixed "connected" hardware status. It has a constant main caption and an empty button
 * collection. Its sub-caption is five emoji, drawn at random once when the instance is built.
 * ApplyState does nothing and completes at once, so the state only carries data for display.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Util.NotifyException;
using Centvrio.Emoji;

namespace Galroza.Controls.HardwareStatus
{
    public class AllSystemsGoState : IHardwareStatus
    {
        public string SubStatus { get; }
        public string MainStatus { get; } = "All Systems Go";
        public ConnectivityStatus Status { get; } = ConnectivityStatus.Connected;
        public ObservableCollection<ButtonDescription> Buttons { get; } = new ObservableCollection<ButtonDescription>();
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<NotifyExceptionEventArgs> OnException;

        private static readonly Random Rng = new Random();
        /// <summary>
        /// ThumbsUp appears twice in this table, so it is picked with probability 2 in 12, twice as
        /// often as any other entry.
        /// </summary>
        private static readonly UnicodeString[] Emoji =
        {
            FacePositive.Grinning,
            FacePositive.TearsOfJoy,
            FacePositive.GrinningSmilingEyes,
            AnimalMammal.UnicornFace,
            Body.SignOfHorns,
            Body.ThumbsUp,
            Body.OncomingFist,
            Body.ThumbsUp,
            Body.FlexedBiceps,
            SkyAndWeather.Fire,
            Drink.BottleWithPoppingCork,
            Event.PartyPopper
        };

        public AllSystemsGoState()
        {
            // Each call draws on its own, so the five emoji may repeat. SubStatus has no setter,
            // so the text stays fixed for the life of the instance.
            SubStatus = $"{RandomEmoji()}{RandomEmoji()}{RandomEmoji()}{RandomEmoji()}{RandomEmoji()}";
        }

        private static UnicodeString RandomEmoji()
        {
            // The upper bound of Next is exclusive, so indexes run from 0 to Length - 1 (0 to 11
            // here) and never go out of range.
            return Emoji[Rng.Next(0, Emoji.Length)];
        }

        public Task ApplyState()
        {
            return Task.CompletedTask;
        }
    }
}
