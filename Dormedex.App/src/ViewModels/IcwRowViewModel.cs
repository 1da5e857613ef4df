using Dormedex.App.Services;
using Dormedex.Core.Model;

namespace Dormedex.App.ViewModels;

/// <summary>A match in common with the person; opening it makes it the working match.</summary>
public sealed class IcwRowViewModel
{
    private readonly NavigationService _navigation;

    public IcwRowViewModel(DormedexIcwRow row, NavigationService navigation)
    {
        _navigation = navigation;
        RelativeId = row.OtherRelativeId;
        Name = row.OtherName ?? "";
        SharedCm = row.SharedCm;
        SegmentCount = row.NumSegments;
    }

    public long RelativeId { get; }
    public string Name { get; }
    public double? SharedCm { get; }
    public long? SegmentCount { get; }

    public void Open() => _navigation.RequestPerson(RelativeId);
}
