using TorveRia.Common.Enums;
using Newtonsoft.Json;
using SmartAssembly.Attributes;

namespace TorveRia.Common.Calendar
{
    /// <summary>
    /// A group's entry in a calendar event — what the group plays.
    /// </summary>
    [DoNotObfuscateType]
    public sealed class CalendarGroupPlay
    {
        [JsonProperty("kind")]
        public CalendarGroupPlayKind Kind { get; set; }

        /// <summary>
        /// The scene or playlist to play, or the RGB value for
        /// <see cref="CalendarGroupPlayKind.Color"/>; null for <see cref="CalendarGroupPlayKind.Blackout"/>.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public int? ItemId { get; set; }

        /// <summary>
        /// White value for <see cref="CalendarGroupPlayKind.Color"/>; null when unset.
        /// </summary>
        [JsonProperty("white", NullValueHandling = NullValueHandling.Ignore)]
        public int? White { get; set; }

        public static CalendarGroupPlay Scene(int itemId) =>
            new() { Kind = CalendarGroupPlayKind.Scene, ItemId = itemId };

        public static CalendarGroupPlay Playlist(int itemId) =>
            new() { Kind = CalendarGroupPlayKind.Playlist, ItemId = itemId };

        public static CalendarGroupPlay Blackout() =>
            new() { Kind = CalendarGroupPlayKind.Blackout };

        public static CalendarGroupPlay Color(int rgb, int white = 0) => new()
        {
            Kind = CalendarGroupPlayKind.Color,
            ItemId = rgb & 0xFFFFFF,
            White = (white & 0xFFFFFF) > 0 ? white & 0xFFFFFF : null
        };

        /// <summary>
        /// Only Playlist becomes a playlist; every other entity type plays as a scene.
        /// </summary>
        public static CalendarGroupPlay From(WhatPlaying whatPlaying) => whatPlaying.EntityType switch
        {
            EntityType.Playlist => Playlist(whatPlaying.EntityId),
            _ => Scene(whatPlaying.EntityId)
        };

        public bool IsBlackout => Kind == CalendarGroupPlayKind.Blackout;

        public bool IsColor => Kind == CalendarGroupPlayKind.Color;

        public bool IsMedia => Kind is CalendarGroupPlayKind.Scene or CalendarGroupPlayKind.Playlist;

        public CalendarGroupPlay Clone() => new() { Kind = Kind, ItemId = ItemId, White = White };

        /// <summary>
        /// Content equality, used to tell whether two entries hold the same play.
        /// </summary>
        public bool SameAs(CalendarGroupPlay other) =>
            other != null && other.Kind == Kind
                          && (IsBlackout || other.ItemId == ItemId
                              && other.White.GetValueOrDefault() == White.GetValueOrDefault());
    }
}
