/*
 * Bindable schedule row: a fixed id plus a summary text and an enabled flag that both raise change
 * notifications.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace XtremLight.ViewModels;

public sealed partial class ScheduleRow : ObservableObject
{
    public required Guid Id { get; init; }
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private bool _enabled;
}
