using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FineShift.Core.Models;
using FineShift.Infrastructure.Data;
using FineShift.UI.Services;
using FineShift.UI.Views;
using MaterialDesignThemes.Wpf;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using FineShift.Core.Interfaces;

namespace FineShift.UI.ViewModels
{
    public class DashboardViewModel : ObservableObject
    {
        private readonly ISettingsService _settings;
        private readonly IDialogService _dialog;
        /// <summary>
        /// Keeps the factory rather than a context, so each operation can create and dispose its
        /// own FineShiftDbContext instead of sharing one for the whole life of the dashboard.
        /// </summary>
        private readonly IDbContextFactory<FineShiftDbContext> _dbFactory;

        public DashboardViewModel(ISettingsService settings, IDialogService dialog, IDbContextFactory<FineShiftDbContext> dbFactory)
        {
            _settings = settings;
            _dialog = dialog;
            _dbFactory = dbFactory;
        }
    }
}
