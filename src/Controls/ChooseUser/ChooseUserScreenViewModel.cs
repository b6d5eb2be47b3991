/*
 * Backs a screen where someone picks which of several users sharing a name they are. The
 * constructor builds the title, then builds one ChooseUserData per user from that user's most
 * recent exercise session. It exposes two commands that only publish events on the aggregator:
 * UserSelected with the chosen user, or CanceledMultiUserSelect.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Galroza.Config;
using Galroza.Data;
using Galroza.Data.Domain;
using Galroza.Data.Services.Dao;
using Galroza.Infrastructure.Events;
using Galroza.Services;
using Galroza.Services.DataMongering;
using Galroza.Util;
using Prism.Commands;
using Prism.Events;

namespace Galroza.Controls.ChooseUser
{
    public class ChooseUserScreenViewModel : BindableBase
    {
        private string _title;
        private readonly MachineOptions _options;
        private readonly IEventAggregator _eventAggregator;
        private readonly SessionWrapper _sessionWrapper;
        private ObservableCollection<ChooseUserData> _userData;

        public ChooseUserScreenViewModel(IEnumerable<User> users, MachineOptions options, IEventAggregator eventAggregator, SessionWrapper sessionWrapper)
        {
            _options = options;
            _eventAggregator = eventAggregator;
            _sessionWrapper = sessionWrapper;

            // Reuses the sequence when it is already an array, so it is enumerated only once for
            // both the title and the data list.
            var userArray = users as User[] ?? users.ToArray();
            // First throws on an empty sequence, and the title uses only this user's name.
            var firstUser = userArray.First();

            Title = "Which " + firstUser.FirstName + " " + firstUser.LastName + " are you?";
            BuildDataList(userArray);



            // The user arrives as the command parameter and is published unchanged.
            SelectUserCommand = new DelegateCommand<User>(u =>
            {
                _eventAggregator.GetEvent<UserSelected>().Publish(u);
            });

            CancelCommand = new DelegateCommand(() =>
            {
                _eventAggregator.GetEvent<CanceledMultiUserSelect>().Publish();
            });
        }

        private void BuildDataList(IEnumerable<User> users)
        {
            var list = new ObservableCollection<ChooseUserData>();
            // One UTC tick count is taken before the loop and shared by every user's data service,
            // so all users are measured against the same moment.
            var timeNow = DateTime.Now.ToUniversalTime().Ticks;

            foreach (var user in users)
            {
                // New services are created per user because each is constructed with that user's
                // id.
                var dataService = new ExerciseSetDaoDataService(_sessionWrapper, timeNow, user.Id, _options, _eventAggregator);
                var summaryDataService = new SummarySeriesDataService(dataService, new StoredRoutineDaoDataService(_sessionWrapper, user.Id));

                var latestTime = dataService.GetLatestExerciseTime();

                // A zero tick count yields an empty collection, which shows as "Never". Otherwise
                // the session starting at latestTime with a two-hour span is flattened into single
                // series and sorted by StartTime.
                var lastWorkout = latestTime.Ticks == 0 ?
                    new ObservableCollection<SummaryScreenSeriesData>()
                    : new ObservableCollection<SummaryScreenSeriesData>(summaryDataService.PrepareData(latestTime, TimeSpan.FromHours(2)).SelectMany(series => { return series; }).OrderBy(series => { return series.StartTime; }));

                var userData = new ChooseUserData()
                {
                    User = user,
                    LastWorkout = lastWorkout
                };
                list.Add(userData);
            }
            // Assigned once after the loop, so the bound list is replaced with a single
            // notification.
            UserData = list;
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; NotifyPropertyChanged(); }
        }

        public ObservableCollection<ChooseUserData> UserData
        {
            get => _userData;
            set
            {
                _userData = value;
                NotifyPropertyChanged();
            }
        }

        public DelegateCommand<User> SelectUserCommand { get; set; }
        public DelegateCommand CancelCommand { get; set; }
    }
}
