using CommunityToolkit.Mvvm.ComponentModel;

namespace EvvoBex.Yonetim.Views;

/// <summary>Kılavuzun sol listesi ve seçili konu — içerik GuideData.Topics.</summary>
public sealed class GuideViewModel : ObservableObject
{
    /// <summary>
    /// This is the same list instance as GuideData.Topics, not a copy. Any change made through one
    /// is seen by every view model and by ForPage.
    /// </summary>
    public List<GuideTopic> Topics { get; } = GuideData.Topics;

    /// <summary>
    /// Null means nothing is selected. Its start value is set in the constructor, not through the
    /// setter.
    /// </summary>
    private GuideTopic? _selected;
    /// <summary>
    /// SetProperty raises PropertyChanged only when the new value differs from the current one.
    /// Reassigning the topic that is already selected therefore notifies nothing.
    /// </summary>
    public GuideTopic? Selected
    {
        // Returns the backing field with no side effects.
        get => _selected;
        // Goes through SetProperty so that bound views update when another topic is chosen.
        set => SetProperty(ref _selected, value);
    }

    /// <summary>Verilen ekran anahtarına gitmek için çağrılır.</summary>
    public Action<string>? Navigate { get; set; }

    /// <summary>Verilen turu başlatmak için çağrılır.</summary>
    public Action<string>? StartTour { get; set; }

    /// <summary>
    /// Navigate and StartTour stay null until the owner sets them. Callers must check for null
    /// before invoking either one.
    /// </summary>
    public GuideViewModel()
    {
        // The field is written directly instead of through Selected, so no change notification is
        // raised. None is needed, because nothing can be subscribed before the constructor
        // finishes. If Topics is empty, the selection starts as null.
        _selected = Topics.FirstOrDefault();
    }
}
