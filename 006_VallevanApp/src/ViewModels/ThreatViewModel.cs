using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Vallevan.Core.Threat;

namespace Vallevan.App.ViewModels;
