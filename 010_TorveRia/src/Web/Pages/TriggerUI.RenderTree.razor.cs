/*
 * Builds the trigger board page by hand with a RenderTreeBuilder, reading fields and helper
 * members declared elsewhere in the partial class. The page has three states: a loading message, a
 * no-project message, or the full layout. The full layout has a side column with live status and
 * master brightness, a main column of tile groups, and several overlays: group picker, colour
 * dialog, edit bar, context menu, rename, text entry and reset confirmation. Each overlay is drawn
 * only while its controlling field is set. Handlers mostly set those fields or call async methods
 * of the class, and under ComponentBase's default event handling each handled event is followed by
 * a re-render from the new state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TorveRia.Triggers;
using TorveRia.Web.Services;
using Microsoft.JSInterop;

namespace TorveRia.Web.Pages
{
    public partial class TriggerUI : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Blazor calls this on every render and diffs the resulting frames against the previous
        /// tree, pairing them by their fixed sequence numbers, so those numbers must stay stable.
        /// Every Open call must be matched by a Close in the same branch; a missing or extra
        /// CloseElement shifts every frame after it and breaks the tree. Loops reuse the same
        /// sequence numbers for each item, so tiles and picker cards add SetKey to be matched by
        /// key rather than by position.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Loc is a local function over the L indexer, so each lookup below is one short call
            // with a key string; it runs during the render, so every render reads the texts again.
            string Loc(string key) => L[key];

            // Everything is nested in this main element, which the final CloseElement of the
            // method ends. When editMode is false the null concatenates as nothing, leaving
            // "ls-page wide tg-page " with a trailing space that class lists ignore.
            builder.OpenElement(0, "main");
            builder.AddAttribute(1, "class", "ls-page wide tg-page " + (editMode ? "tg-edit" : null));
            // Loading is tested before projectOpen, so until the board has loaded only the loading
            // message appears, whatever projectOpen holds.
            if (!boardLoaded)
            {
                builder.OpenElement(2, "p");
                builder.AddAttribute(3, "class", "ls-msg");
                builder.AddContent(4, Loc("Loading"));
                builder.CloseElement();
            }
            else if (!projectOpen)
            {
                builder.OpenElement(5, "p");
                builder.AddAttribute(6, "class", "ls-msg");
                builder.AddContent(7, Loc("ProjectNotOpen"));
                builder.CloseElement();
            }
            else
            {
                // tg-layout wraps the side column and the main section. The group picker and
                // colour dialog render inside the section before this wrapper closes; the edit
                // bar, menu and remaining dialogs render after it, directly inside main.
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "tg-layout");

                // Side column: live preview and master brightness.
                builder.OpenElement(10, "aside");
                builder.AddAttribute(11, "class", "tg-side");
                // The first card holds a parameterless ScenePreview, the live row and a progress
                // bar. It closes right after the bar, before the optional master card.
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "tg-card");
                builder.OpenComponent<TorveRia.Web.Shared.ScenePreview>(14);
                builder.CloseComponent();
                // The "\n" markup frames add whitespace text nodes between elements, as line
                // breaks in markup would; removing them can change the spacing between inline
                // elements.
                builder.AddMarkupContent(15, "\n");
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "tg-live-row");
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "tg-live-info");
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "tg-live-label");
                builder.OpenElement(22, "span");
                // The status dot gets the off class only while live is null. The label beside it
                // switches between the Stopped and OnAir texts on the same test.
                builder.AddAttribute(23, "class", "ls-dot " + (live == null ? "off" : null));
                builder.CloseElement();
                builder.AddContent(24, live == null ? Loc("Stopped") : Loc("OnAir"));
                builder.CloseElement();
                builder.AddMarkupContent(25, "\n");
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "tg-live-name ls-ellipsis");
                // LiveNameLabel fills an ellipsized name line and LiveTimeLabel the time beside
                // it; both are read fresh on each render.
                builder.AddContent(28, LiveNameLabel);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(29, "\n");
                builder.OpenElement(30, "span");
                builder.AddAttribute(31, "class", "tg-live-time");
                builder.AddContent(32, LiveTimeLabel);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(33, "\n");
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "ls-progress");
                builder.OpenElement(36, "i");
                // ProgressStyle gets the key "live" and LivePct, and its result becomes the inline
                // style of the i element that forms the bar. Group tiles call the same helper with
                // their tile key.
                builder.AddAttribute(37, "style", ProgressStyle("live", LivePct));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // The master card renders only when master has a value; otherwise the aside holds
                // just the preview card.
                if (master.HasValue)
                {
                    builder.OpenElement(38, "div");
                    builder.AddAttribute(39, "class", "tg-card tg-master");
                    builder.OpenElement(40, "div");
                    builder.AddAttribute(41, "class", "tg-master-head");
                    builder.OpenElement(42, "span");
                    builder.AddAttribute(43, "class", "ls-eyebrow");
                    builder.AddContent(44, Loc("MasterBrightness"));
                    builder.CloseElement();
                    builder.AddMarkupContent(45, "\n");
                    builder.OpenElement(46, "span");
                    builder.AddAttribute(47, "class", "tg-master-val");
                    // The raw MasterValue is shown first, then MasterPct in a nested span with a
                    // literal percent sign after it.
                    builder.AddContent(48, MasterValue);
                    builder.AddContent(49, " ");
                    builder.OpenElement(50, "span");
                    builder.AddContent(51, MasterPct);
                    builder.AddContent(52, "%");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(53, "\n");
                    builder.OpenElement(54, "div");
                    builder.AddAttribute(55, "class", "tg-master-dial");
                    // The knob works on the raw 0–255 scale in whole steps. MasterValue is cast to
                    // double so the Value parameter has the same type as the Min, Max and Step
                    // literals.
                    builder.OpenComponent<TorveRia.Web.Shared.Knob>(56);
                    builder.AddComponentParameter(57, "Key", "master");
                    builder.AddComponentParameter(58, "Value", (double)MasterValue);
                    builder.AddComponentParameter(59, "Min", 0d);
                    builder.AddComponentParameter(60, "Max", 255d);
                    builder.AddComponentParameter(61, "Step", 1d);
                    builder.AddComponentParameter(62, "Class", "big");
                    builder.AddComponentParameter(63, "Label", Loc("MasterBrightness"));
                    builder.AddComponentParameter(64, "Title", Loc("KnobHint"));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(65, "\n");
                    builder.OpenElement(66, "div");
                    builder.AddAttribute(67, "class", "tg-master-presets");
                    builder.OpenElement(68, "button");
                    // The preset buttons send raw values while their labels are percentages. 64
                    // and 128 out of 255 are about 25.1% and 50.2%, labelled 25 and 50, while 0
                    // and 255 are exactly 0 and 100.
                    builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMasterPresetAsync(0d)));
                    builder.AddContent(70, "0");
                    builder.CloseElement();
                    builder.AddMarkupContent(71, "\n");
                    builder.OpenElement(72, "button");
                    builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMasterPresetAsync(64d)));
                    builder.AddContent(74, "25");
                    builder.CloseElement();
                    builder.AddMarkupContent(75, "\n");
                    builder.OpenElement(76, "button");
                    builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMasterPresetAsync(128d)));
                    builder.AddContent(78, "50");
                    builder.CloseElement();
                    builder.AddMarkupContent(79, "\n");
                    builder.OpenElement(80, "button");
                    builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMasterPresetAsync(255d)));
                    builder.AddContent(82, "100");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // This closes the aside; the master card, when present, has already been closed
                // inside it.
                builder.CloseElement();
                builder.AddMarkupContent(83, "\n");

                // Main column: toolbar and tile groups.
                builder.OpenElement(84, "section");
                builder.AddAttribute(85, "class", "tg-body");
                builder.OpenElement(86, "div");
                builder.AddAttribute(87, "class", "ls-toolbar");
                builder.OpenElement(88, "div");
                builder.AddAttribute(89, "class", "ls-h2");
                builder.AddContent(90, Loc("PageTitle"));
                builder.AddContent(91, " ");
                builder.OpenElement(92, "span");
                builder.AddAttribute(93, "class", "tg-count");
                // string.Format fills placeholder {0} of the ItemsCount text with VisibleCount; a
                // pattern "{0} items" with a count of 12 gives "12 items". A text without a
                // placeholder ignores the count, and a malformed pattern throws FormatException
                // during the render.
                builder.AddContent(94, string.Format(Loc("ItemsCount"), VisibleCount));
                builder.CloseElement();
                builder.CloseElement();

                // The mode switch and its help tip appear only when the board has group targets
                // and panelRole is false.
                if (HasGroupTargets && !panelRole)
                {
                    builder.OpenElement(95, "div");
                    builder.AddAttribute(96, "class", "tg-modebar");
                    builder.OpenElement(97, "div");
                    builder.AddAttribute(98, "class", "tg-grp-mode big");
                    builder.OpenElement(99, "button");
                    // The two mode buttons exclude each other by construction: the first is on
                    // when GroupsByGroups is false and the second when it is true. Each calls
                    // SetGroupsModeAsync with its own mode. A null class value leaves the
                    // attribute off the element.
                    builder.AddAttribute(100, "class", GroupsByGroups ? null : "on");
                    builder.AddAttribute(101, "title", Loc("GroupsModeAllTip"));
                    builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetGroupsModeAsync(false)));
                    builder.AddContent(103, Loc("GroupsModeAll"));
                    builder.CloseElement();
                    builder.AddMarkupContent(104, "\n");
                    builder.OpenElement(105, "button");
                    builder.AddAttribute(106, "class", GroupsByGroups ? "on" : null);
                    builder.AddAttribute(107, "title", Loc("GroupsModeByGroupsTip"));
                    builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetGroupsModeAsync(true)));
                    builder.AddContent(109, Loc("GroupsModeByGroups"));
                    builder.CloseElement();
                    builder.CloseElement();
                    // While modeHelp is set, a scrim is drawn as a sibling before the help button.
                    // Clicking the scrim clears modeHelp, and the re-render that follows removes
                    // the scrim and drops the tip's on class.
                    if (modeHelp)
                    {
                        builder.OpenElement(110, "div");
                        builder.AddAttribute(111, "class", "tg-tip-scrim");
                        builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { modeHelp = false; }));
                        builder.CloseElement();
                    }
                    builder.OpenElement(113, "button");
                    builder.AddAttribute(114, "class", "tg-mode-help " + (modeHelp ? "on" : null));
                    builder.AddAttribute(115, "title", Loc("GroupsModeHelp"));
                    builder.AddAttribute(116, "aria-label", Loc("GroupsModeHelp"));
                    // The help button flips modeHelp, so a second click closes the tip just as the
                    // scrim does.
                    builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { modeHelp = !modeHelp; }));
                    builder.AddContent(118, "?");
                    builder.CloseElement();
                    builder.AddMarkupContent(119, "\n");
                    // The tip is always rendered and only shown or hidden through its on class;
                    // stopping click propagation keeps clicks inside it from reaching ancestor
                    // handlers. Each tip item highlights the active mode, using the same
                    // GroupsByGroups test as the buttons.
                    builder.OpenElement(120, "div");
                    builder.AddAttribute(121, "class", "tg-mode-tip " + (modeHelp ? "on" : null));
                    builder.AddEventStopPropagationAttribute(122, "onclick", true);
                    builder.OpenElement(123, "div");
                    builder.AddAttribute(124, "class", "tg-mode-tip-item " + (GroupsByGroups ? null : "on"));
                    builder.OpenElement(125, "div");
                    builder.AddAttribute(126, "class", "tg-mode-tip-name");
                    builder.AddContent(127, Loc("GroupsModeAll"));
                    builder.CloseElement();
                    builder.AddMarkupContent(128, "\n");
                    builder.OpenElement(129, "div");
                    builder.AddAttribute(130, "class", "tg-mode-tip-text");
                    builder.AddContent(131, Loc("GroupsModeAllTip"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(132, "\n");
                    builder.OpenElement(133, "div");
                    builder.AddAttribute(134, "class", "tg-mode-tip-item " + (GroupsByGroups ? "on" : null));
                    builder.OpenElement(135, "div");
                    builder.AddAttribute(136, "class", "tg-mode-tip-name");
                    builder.AddContent(137, Loc("GroupsModeByGroups"));
                    builder.CloseElement();
                    builder.AddMarkupContent(138, "\n");
                    builder.OpenElement(139, "div");
                    builder.AddAttribute(140, "class", "tg-mode-tip-text");
                    builder.AddContent(141, Loc("GroupsModeByGroupsTip"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // The spacer is static markup placed between the title block and the search box
                // and buttons.
                builder.AddMarkupContent(142, "<div class=\"spacer\"></div>\n");
                builder.OpenElement(143, "input");
                builder.AddAttribute(144, "class", "ls-input alt tg-search");
                builder.AddAttribute(145, "type", "text");
                builder.AddAttribute(146, "placeholder", Loc("SearchPlaceholder"));
                // BindConverter formats query into the value attribute, and CreateBinder writes
                // every oninput back to query, so the field follows each keystroke rather than
                // waiting for change. SetUpdatesAttributeName tells the renderer that this event
                // updates value, so a re-render does not overwrite what is being typed.
                builder.AddAttribute(147, "value", BindConverter.FormatValue(query));
                builder.AddAttribute(148, "oninput", EventCallback.Factory.CreateBinder(this, value => query = value, query));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();

                // The save button appears only when the project has unsaved changes and panelRole
                // is false; it calls SaveProjectAsync directly.
                if (unsavedProject && !panelRole)
                {
                    builder.OpenElement(149, "button");
                    builder.AddAttribute(150, "class", "ls-btn ls-unsaved");
                    builder.AddAttribute(151, "title", Loc("UnsavedHint"));
                    builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveProjectAsync));
                    builder.AddMarkupContent(153, "<i></i>");
                    builder.AddContent(154, Loc("SaveProject"));
                    builder.CloseElement();
                }
                // panelRole hides the edit toggle entirely. Otherwise the button shows Done with
                // the primary style while editMode is on, and EditLayout while it is off.
                if (!panelRole)
                {
                    builder.OpenElement(155, "button");
                    builder.AddAttribute(156, "class", "ls-btn " + (editMode ? "primary" : null));
                    builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleEdit));
                    builder.AddContent(158, editMode ? Loc("Done") : Loc("EditLayout"));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(159, "\n");

                builder.OpenElement(160, "div");
                builder.AddAttribute(161, "class", "tg-groups");
                // Groups render in GroupDefs order, each a (key, title) pair whose key selects its
                // tiles through VisibleTiles.
                foreach (var (groupKey, groupTitle) in GroupDefs)
                {
                    var tiles = VisibleTiles(groupKey);
                    // Outside edit mode, a group with no visible tiles is skipped, heading
                    // included. In edit mode it stays, showing its title, a zero count and the
                    // EmptyGroup message in an empty grid.
                    if (tiles.Count == 0 && !editMode)
                        continue;

                    builder.OpenElement(162, "section");
                    builder.AddAttribute(163, "class", "tg-group");
                    builder.OpenElement(164, "div");
                    builder.AddAttribute(165, "class", "ls-section-head");
                    builder.OpenElement(166, "span");
                    builder.AddAttribute(167, "class", "ls-eyebrow");
                    builder.AddContent(168, groupTitle);
                    builder.CloseElement();
                    // Only the group keyed "grp", and only while GroupsByGroups is on, gets a
                    // stop-all button calling GroupsStopAllAsync.
                    if (groupKey == "grp" && GroupsByGroups)
                    {
                        builder.OpenElement(169, "button");
                        builder.AddAttribute(170, "class", "ls-btn tg-grp-stopall");
                        builder.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GroupsStopAllAsync));
                        builder.AddContent(172, Loc("GroupsStopAll"));
                        builder.CloseElement();
                    }
                    builder.AddMarkupContent(173, "<span class=\"rule\"></span>\n");
                    builder.OpenElement(174, "span");
                    builder.AddAttribute(175, "class", "count");
                    // The count shows how many tiles VisibleTiles returned for this group, not how
                    // many the group holds in total.
                    builder.AddContent(176, tiles.Count);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(177, "\n");
                    builder.OpenElement(178, "div");
                    builder.AddAttribute(179, "class", "tg-grid");
                    // The grid exposes its group key, the column count and a fixed row height of
                    // 112 as data attributes; this method never reads them back. Its style builds
                    // cols equal columns, so cols 6 gives repeat(6,minmax(0,1fr)). The minmax
                    // lower bound of 0 lets columns shrink below their content width instead of
                    // widening the grid.
                    builder.AddAttribute(180, "data-tgrid", groupKey);
                    builder.AddAttribute(181, "data-cols", cols);
                    builder.AddAttribute(182, "data-rowh", "112");
                    builder.AddAttribute(183, "style", "grid-template-columns:repeat(" + cols.ToString() + ",minmax(0,1fr))");
                    if (tiles.Count == 0)
                    {
                        builder.OpenElement(184, "div");
                        builder.AddAttribute(185, "class", "tg-group-empty");
                        builder.AddContent(186, Loc("EmptyGroup"));
                        builder.CloseElement();
                    }

                    // C# gives each foreach iteration a new t, so every closure below (tap, pin,
                    // colour, picker, transport) acts on its own tile and not on the loop's last
                    // tile.
                    foreach (var t in tiles)
                    {
                        // isLive, isDim and thumb are computed once per tile and reused across the
                        // class list, head, badges and run row, so every part of the tile agrees.
                        bool isLive = IsLive(t);
                        bool isDim = !t.IsAssigned;
                        string thumb = SceneThumb(t);

                        builder.OpenElement(187, "div");
                        // The class list combines kind and state. It adds live; dim for unassigned
                        // tiles; tap only for tappable kinds that are not hidden; playing for a
                        // playing group; preset-on only when a preset is active and has text;
                        // tg-off-board for hidden tiles; and FlashClass last. Each unmet condition
                        // adds nothing but its separating space, which browsers ignore.
                        builder.AddAttribute(188, "class", "tg-tile tg-k-" + KindClass(t.Kind)
                            + " " + (isLive ? "live" : null)
                            + " " + (isDim ? "dim" : null)
                            + " " + (IsTappable(t.Kind) && !t.Hidden ? "tap" : null)
                            + " " + (t.Grp != null && t.Grp.IsPlaying ? "playing" : null)
                            + " " + (t.Ctl != null && t.Ctl.PresetActive && t.Ctl.PresetText != null ? "preset-on" : null)
                            + " " + (t.Hidden ? "tg-off-board" : null)
                            + " " + FlashClass(t));
                        builder.AddAttribute(189, "data-tkey", t.Key);
                        // The column span is capped at cols, so a tile never spans more columns
                        // than the grid has: W 6 on a 4-column grid spans 4, and W 2 spans 2. The
                        // row span is H without a cap. A group tile with a colour appends a --grp
                        // custom property; otherwise the style ends after the row span.
                        builder.AddAttribute(190, "style", "grid-column:span " + Math.Min(cols, t.W).ToString()
                            + ";grid-row:span " + t.H.ToString() + ";"
                            + (t.Grp != null && !string.IsNullOrEmpty(t.Grp.ColorHex) ? "--grp:" + t.Grp.ColorHex : null));
                        // Every tile gets the tap handler, hidden and edit-mode tiles included.
                        // Inner buttons and controls that act on their own stop click propagation,
                        // so a press on them does not also reach this handler.
                        builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTileTapAsync(t)));
                        // The key, also written as data-tkey, lets Blazor keep each tile's element
                        // and child components across reordering. Blazor throws when siblings
                        // share a key, so keys must be unique within a grid.
                        builder.SetKey(t.Key);

                        builder.OpenElement(192, "div");
                        builder.AddAttribute(193, "class", "tg-tile-head");
                        // The drag grip appears only in edit mode, as the first item of the head.
                        if (editMode)
                        {
                            builder.OpenElement(194, "div");
                            builder.AddAttribute(195, "class", "tg-grab");
                            builder.AddAttribute(196, "title", Loc("DragHint"));
                            builder.AddMarkupContent(197, "⠿");
                            builder.CloseElement();
                        }
                        // A thumbnail is drawn only when SceneThumb returns a value. The glyph
                        // comes first and remains as the fallback, because the image is made
                        // visible by its onload script and hidden by its onerror script. The glyph
                        // always uses kind 1, whatever the tile's own kind. draggable false keeps
                        // the browser's native image drag from starting on the picture.
                        if (thumb != null)
                        {
                            builder.OpenElement(198, "div");
                            builder.AddAttribute(199, "class", "tg-thumb tg-tile-thumb");
                            builder.OpenElement(200, "span");
                            builder.AddAttribute(201, "class", "tg-thumb-glyph");
                            builder.AddContent(202, KindGlyph(1));
                            builder.CloseElement();
                            builder.AddMarkupContent(203, "\n");
                            builder.OpenElement(204, "img");
                            builder.AddAttribute(205, "src", thumb);
                            // alt is added as a bare attribute without text, so the image has an
                            // empty alternative text.
                            builder.AddAttribute(206, "alt");
                            builder.AddAttribute(207, "loading", "lazy");
                            builder.AddAttribute(208, "draggable", "false");
                            // These onload and onerror values are plain HTML attributes holding
                            // inline script strings, not Blazor callbacks, so they run in the
                            // browser without calling the component.
                            builder.AddAttribute(209, "onload", "this.style.visibility='visible'");
                            builder.AddAttribute(210, "onerror", "this.style.visibility='hidden'");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.OpenElement(211, "div");
                        builder.AddAttribute(212, "class", "tg-tile-titles");
                        builder.OpenElement(213, "div");
                        builder.AddAttribute(214, "class", "tg-tile-title");
                        builder.AddContent(215, t.Title);
                        builder.CloseElement();
                        builder.AddMarkupContent(216, "\n");
                        builder.OpenElement(217, "div");
                        builder.AddAttribute(218, "class", "tg-tile-meta");
                        // MetaLabel supplies the line under the title for every kind of tile.
                        builder.AddContent(219, MetaLabel(t));
                        builder.CloseElement();
                        // Slider and button tiles show their control's text only when the text
                        // exists and no preset text is set; preset buttons report their state in
                        // the run row instead. The tooltip holds the full TextValue, and the
                        // visible line holds ShownText's result, cut with an ellipsis by its
                        // class.
                        if ((t.Kind == TileKind.Slider || t.Kind == TileKind.Button)
                            && t.Ctl != null && t.Ctl.TextValue != null && t.Ctl.PresetText == null)
                        {
                            builder.OpenElement(220, "div");
                            builder.AddAttribute(221, "class", "tg-tile-text ls-ellipsis");
                            builder.AddAttribute(222, "title", t.Ctl.TextValue);
                            builder.AddContent(223, ShownText(t.Ctl));
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        // The LIVE badge is fixed markup, not a Loc text. Hidden tiles get a
                        // separate MenuHiddenBadge badge, and a tile can show both.
                        if (isLive)
                        {
                            builder.AddMarkupContent(224, "<span class=\"tg-badge-live\">LIVE</span>");
                        }
                        if (t.Hidden)
                        {
                            builder.OpenElement(225, "span");
                            builder.AddAttribute(226, "class", "tg-badge-off");
                            builder.AddContent(227, Loc("MenuHiddenBadge"));
                            builder.CloseElement();
                        }
                        // In edit mode each tile gets a star whose on class marks tiles in the
                        // "fav" group. It calls TogglePinAsync and stops propagation so the tile's
                        // tap handler does not run as well.
                        if (editMode)
                        {
                            builder.OpenElement(228, "button");
                            builder.AddAttribute(229, "class", "tg-pin " + (t.Group == "fav" ? "on" : null));
                            builder.AddAttribute(230, "title", Loc("Favorite"));
                            builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePinAsync(t)));
                            builder.AddEventStopPropagationAttribute(232, "onclick", true);
                            builder.AddMarkupContent(233, "★");
                            builder.CloseElement();
                        }
                        builder.CloseElement();

                        // This chain chooses the body below the head by kind, and the order
                        // matters: the preset button test must come before the plain button test,
                        // which would otherwise also catch buttons with preset text. A tile
                        // matching no branch, such as a slider, text, toggle or colour tile with a
                        // null Ctl, or a group tile lacking its group or groupsBoard, renders only
                        // its head.
                        if (t.Kind == TileKind.Scene)
                        {
                            builder.OpenElement(234, "div");
                            builder.AddAttribute(235, "class", "tg-run");
                            builder.OpenElement(236, "span");
                            builder.AddAttribute(237, "class", "tg-play " + (isLive ? "live" : null));
                            builder.CloseElement();
                            // A scene tile reads Restart while live and Run otherwise, and its
                            // play icon gets the live class on the same test.
                            builder.AddContent(238, isLive ? Loc("Restart") : Loc("Run"));
                            builder.CloseElement();
                        }
                        else if (t.Kind == TileKind.Button && t.Ctl?.PresetText != null)
                        {
                            // t.Ctl?.PresetText is null when Ctl is null, so inside this branch
                            // Ctl is known to be non-null and PresetActive can be read directly.
                            // An active preset shows PresetOnScreen; otherwise the tile shows
                            // PresetSet.
                            builder.OpenElement(239, "div");
                            builder.AddAttribute(240, "class", "tg-run");
                            builder.OpenElement(241, "span");
                            builder.AddAttribute(242, "class", "tg-play " + (t.Ctl.PresetActive ? "live" : null));
                            builder.CloseElement();
                            builder.AddContent(243, t.Ctl.PresetActive ? Loc("PresetOnScreen") : Loc("PresetSet"));
                            builder.CloseElement();
                        }
                        else if (t.Kind == TileKind.Button)
                        {
                            // A plain button always shows the same Press row, with no state of its
                            // own.
                            builder.OpenElement(244, "div");
                            builder.AddAttribute(245, "class", "tg-run");
                            builder.AddMarkupContent(246, "<span class=\"tg-play\"></span>");
                            builder.AddContent(247, Loc("Press"));
                            builder.CloseElement();
                        }
                        else if (t.Kind == TileKind.Text && t.Ctl != null)
                        {
                            // The line clamp allows two lines per grid row the tile spans: H 1
                            // shows two lines and H 3 shows six. A null or empty value adds the
                            // empty class.
                            builder.OpenElement(248, "div");
                            builder.AddAttribute(249, "class", "tg-text-value " + (string.IsNullOrEmpty(t.Ctl.TextValue) ? "empty" : null));
                            builder.AddAttribute(250, "style", "-webkit-line-clamp:" + (t.H * 2).ToString());
                            builder.AddAttribute(251, "title", Loc("TextEditHint"));
                            builder.AddContent(252, ShownText(t.Ctl));
                            builder.CloseElement();
                        }
                        else if (t.Kind == TileKind.Action)
                        {
                            builder.OpenElement(253, "div");
                            // The description gets the danger class when t.Action equals its
                            // type's default value; ActionDescription supplies the text in both
                            // cases.
                            builder.AddAttribute(254, "class", "tg-action-desc " + (t.Action == default ? "danger" : null));
                            builder.AddContent(255, ActionDescription(t));
                            builder.CloseElement();
                        }
                        else if (t.Kind == TileKind.Slider && t.Ctl != null)
                        {
                            builder.OpenElement(256, "div");
                            builder.AddAttribute(257, "class", "tg-slider-row");
                            builder.OpenComponent<TorveRia.Web.Shared.Knob>(258);
                            builder.AddComponentParameter(259, "Key", t.Key);
                            // The knob starts from DoubleValue, falls back to Min, then to 0; the
                            // range falls back to 0–255 when Min or Max is missing. With
                            // DoubleValue null and Min 10 it shows 10. It steps by 0.01 and is
                            // disabled for unassigned tiles and throughout edit mode.
                            builder.AddComponentParameter(260, "Value", t.Ctl.DoubleValue ?? t.Ctl.Min ?? 0d);
                            builder.AddComponentParameter(261, "Min", t.Ctl.Min ?? 0d);
                            builder.AddComponentParameter(262, "Max", t.Ctl.Max ?? 255d);
                            builder.AddComponentParameter(263, "Step", 0.01);
                            builder.AddComponentParameter(264, "Fmt", "num");
                            builder.AddComponentParameter(265, "Class", "tile");
                            builder.AddComponentParameter(266, "Disabled", !t.IsAssigned || editMode);
                            builder.AddComponentParameter(267, "Label", t.Title);
                            builder.AddComponentParameter(268, "Title", Loc("KnobHint"));
                            builder.CloseComponent();
                            builder.CloseElement();
                        }
                        else if (t.Kind == TileKind.Toggle && t.Ctl != null)
                        {
                            // A null BoolValue reads as false, so a toggle with no known state
                            // shows Off.
                            bool isOn = t.Ctl.BoolValue.GetValueOrDefault();
                            builder.OpenElement(269, "div");
                            builder.AddAttribute(270, "class", "tg-toggle-row");
                            builder.OpenElement(271, "span");
                            builder.AddAttribute(272, "class", "ls-toggle " + (isOn ? "on" : null));
                            builder.CloseElement();
                            builder.AddMarkupContent(273, "\n");
                            builder.OpenElement(274, "span");
                            builder.AddAttribute(275, "class", "tg-toggle-state");
                            builder.AddContent(276, isOn ? Loc("On") : Loc("Off"));
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        else if (t.Kind == TileKind.GroupTarget && t.Grp != null && groupsBoard != null)
                        {
                            // g aliases t.Grp for this tile, so the picker, toggle and stop
                            // closures below all act on this tile's group.
                            var g = t.Grp;
                            string groupThumb = GroupThumb(g);
                            builder.OpenElement(277, "div");
                            builder.AddAttribute(278, "class", "tg-grp");
                            builder.OpenElement(279, "div");
                            builder.AddAttribute(280, "class", "tg-grp-top");
                            builder.OpenElement(281, "div");
                            // When g.Kind is 0 the assign area gets the off class, and the same
                            // test disables the play button further down. Clicking the area calls
                            // OpenPicker for this group and stops propagation so the tile tap does
                            // not run too.
                            builder.AddAttribute(282, "class", "tg-grp-assign " + (g.Kind == 0 ? "off" : null));
                            builder.AddAttribute(283, "title", Loc("GroupPickHint"));
                            builder.AddAttribute(284, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPicker(g)));
                            builder.AddEventStopPropagationAttribute(285, "onclick", true);
                            builder.OpenElement(286, "div");
                            builder.AddAttribute(287, "class", "tg-thumb");
                            builder.OpenElement(288, "span");
                            builder.AddAttribute(289, "class", "tg-thumb-glyph");
                            // Unlike the scene thumbnail, this glyph follows the group's own Kind,
                            // and the image is added only when GroupThumb returns a value.
                            builder.AddContent(290, KindGlyph(g.Kind));
                            builder.CloseElement();
                            if (groupThumb != null)
                            {
                                builder.OpenElement(291, "img");
                                builder.AddAttribute(292, "src", groupThumb);
                                builder.AddAttribute(293, "alt");
                                builder.AddAttribute(294, "loading", "lazy");
                                builder.AddAttribute(295, "onload", "this.style.visibility='visible'");
                                builder.AddAttribute(296, "onerror", "this.style.visibility='hidden'");
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                            builder.AddMarkupContent(297, "\n");
                            builder.OpenElement(298, "div");
                            builder.AddAttribute(299, "class", "tg-grp-assign-text");
                            builder.OpenElement(300, "div");
                            builder.AddAttribute(301, "class", "tg-grp-name ls-ellipsis");
                            builder.AddContent(302, AssignNameLabel(g));
                            builder.CloseElement();
                            builder.AddMarkupContent(303, "\n");
                            builder.OpenElement(304, "div");
                            builder.AddAttribute(305, "class", "tg-grp-status");
                            builder.OpenElement(306, "span");
                            builder.AddAttribute(307, "class", "tg-grp-state " + (g.IsPlaying ? "on" : null));
                            builder.AddContent(308, GroupStateLabel(g));
                            builder.CloseElement();
                            builder.AddMarkupContent(309, "\n");
                            builder.OpenElement(310, "span");
                            builder.AddAttribute(311, "class", "tg-grp-time");
                            builder.AddContent(312, GroupTimeLabel(g));
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.AddMarkupContent(313, "\n");
                            builder.OpenElement(314, "div");
                            builder.AddAttribute(315, "class", "tg-grp-progress");
                            builder.OpenElement(316, "i");
                            // The group's progress bar uses ProgressStyle with the tile key and
                            // GroupPct, in the same way as the side column's live bar.
                            builder.AddAttribute(317, "style", ProgressStyle(t.Key, GroupPct(g)));
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.AddMarkupContent(318, "\n");
                            builder.AddMarkupContent(319, "<span class=\"tg-grp-caret\">▾</span>");
                            builder.CloseElement();
                            builder.AddMarkupContent(320, "\n");
                            // The group knob shows brightness on a 0–100 scale from
                            // GroupBrightnessPct, cast to double for the Value parameter, and is
                            // disabled only in edit mode.
                            builder.OpenComponent<TorveRia.Web.Shared.Knob>(321);
                            builder.AddComponentParameter(322, "Key", t.Key);
                            builder.AddComponentParameter(323, "Value", (double)GroupBrightnessPct(g));
                            builder.AddComponentParameter(324, "Min", 0d);
                            builder.AddComponentParameter(325, "Max", 100d);
                            builder.AddComponentParameter(326, "Step", 1d);
                            builder.AddComponentParameter(327, "Class", "grey");
                            builder.AddComponentParameter(328, "Disabled", editMode);
                            builder.AddComponentParameter(329, "Label", Loc("GroupBrightness"));
                            builder.AddComponentParameter(330, "Title", Loc("GroupBrightness"));
                            builder.CloseComponent();
                            builder.CloseElement();
                            builder.AddMarkupContent(331, "\n");
                            builder.OpenElement(332, "div");
                            builder.AddAttribute(333, "class", "tg-grp-transport");
                            builder.OpenElement(334, "button");
                            // Play/pause shows the pause glyph and the on class while the group
                            // plays, is disabled in edit mode or when g.Kind is 0, and calls
                            // GroupToggleAsync. Stop is disabled only in edit mode, so a group
                            // whose Kind is 0 can still be stopped. A false disabled value leaves
                            // the attribute off.
                            builder.AddAttribute(335, "class", "tg-grp-btn " + (g.IsPlaying ? "on" : null));
                            builder.AddAttribute(336, "title", g.IsPlaying ? Loc("GroupPause") : Loc("GroupPlay"));
                            builder.AddAttribute(337, "disabled", editMode || g.Kind == 0);
                            builder.AddAttribute(338, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GroupToggleAsync(g)));
                            builder.AddEventStopPropagationAttribute(339, "onclick", true);
                            builder.AddContent(340, g.IsPlaying ? "❚❚" : "▶");
                            builder.CloseElement();
                            builder.AddMarkupContent(341, "\n");
                            builder.OpenElement(342, "button");
                            builder.AddAttribute(343, "class", "tg-grp-btn");
                            builder.AddAttribute(344, "title", Loc("GroupStop"));
                            builder.AddAttribute(345, "disabled", editMode);
                            builder.AddAttribute(346, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GroupStopAsync(g)));
                            builder.AddEventStopPropagationAttribute(347, "onclick", true);
                            builder.AddMarkupContent(348, "■");
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        else if (t.Kind == TileKind.Color && t.Ctl != null)
                        {
                            // colorCss comes from RgbwHex.Rgb applied to the control's colour
                            // value and feeds both the background styles and the uppercased hex
                            // label.
                            string colorCss = RgbwHex.Rgb(t.Ctl.ColorValue);
                            // Tiles taller than one row get a swatch button plus the ChannelRows
                            // content; one-row tiles get a compact chip with the hex text. The
                            // swatch is disabled for unassigned tiles and in edit mode, while the
                            // compact row has no disabled state and calls OpenColor in every case.
                            if (t.H > 1)
                            {
                                builder.OpenElement(349, "div");
                                builder.AddAttribute(350, "class", "tg-color-row");
                                builder.OpenElement(351, "button");
                                builder.AddAttribute(352, "class", "tg-swatch");
                                builder.AddAttribute(353, "title", Loc("ColorOpenHint"));
                                builder.AddAttribute(354, "style", "background:" + colorCss);
                                builder.AddAttribute(355, "disabled", !t.IsAssigned || editMode);
                                builder.AddAttribute(356, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenColor(t)));
                                builder.AddEventStopPropagationAttribute(357, "onclick", true);
                                builder.CloseElement();
                                builder.AddMarkupContent(358, "\n");
                                builder.OpenElement(359, "div");
                                builder.AddAttribute(360, "class", "tg-channels");
                                // ChannelRows is passed to AddContent, so its result type decides
                                // whether it is added as text or as a fragment.
                                builder.AddContent(361, ChannelRows(t.Ctl));
                                builder.CloseElement();
                                builder.CloseElement();
                            }
                            else
                            {
                                builder.OpenElement(362, "div");
                                builder.AddAttribute(363, "class", "tg-color-compact");
                                builder.AddAttribute(364, "title", Loc("ColorOpenHint"));
                                builder.AddAttribute(365, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenColor(t)));
                                builder.AddEventStopPropagationAttribute(366, "onclick", true);
                                builder.OpenElement(367, "span");
                                builder.AddAttribute(368, "class", "tg-color-chip");
                                builder.AddAttribute(369, "style", "background:" + colorCss);
                                builder.CloseElement();
                                builder.AddMarkupContent(370, "\n");
                                builder.OpenElement(371, "span");
                                builder.AddAttribute(372, "class", "tg-color-hex");
                                builder.AddContent(373, colorCss.ToUpperInvariant());
                                builder.CloseElement();
                                builder.AddMarkupContent(374, "\n");
                                builder.AddMarkupContent(375, "<span class=\"tg-grp-caret\">▾</span>");
                                builder.CloseElement();
                            }
                        }

                        // Edit mode adds three resize handles, marked e, s and se through data-rs;
                        // this method attaches no handlers to them.
                        if (editMode)
                        {
                            builder.OpenElement(376, "div");
                            builder.AddAttribute(377, "class", "tg-rs tg-rs-e");
                            builder.AddAttribute(378, "data-rs", "e");
                            builder.AddAttribute(379, "title", Loc("ResizeWidthHint"));
                            builder.AddMarkupContent(380, "<i></i>");
                            builder.CloseElement();
                            builder.AddMarkupContent(381, "\n");
                            builder.OpenElement(382, "div");
                            builder.AddAttribute(383, "class", "tg-rs tg-rs-s");
                            builder.AddAttribute(384, "data-rs", "s");
                            builder.AddAttribute(385, "title", Loc("ResizeHeightHint"));
                            builder.AddMarkupContent(386, "<i></i>");
                            builder.CloseElement();
                            builder.AddMarkupContent(387, "\n");
                            builder.OpenElement(388, "div");
                            builder.AddAttribute(389, "class", "tg-rs tg-rs-se");
                            builder.AddAttribute(390, "data-rs", "se");
                            builder.AddAttribute(391, "title", Loc("ResizeBothHint"));
                            builder.AddMarkupContent(392, "<i></i>");
                            builder.CloseElement();
                        }
                        // While resizingKey equals this tile's key, an overlay shows the tile's
                        // current W × H, for example 3 × 2.
                        if (resizingKey == t.Key)
                        {
                            builder.OpenElement(393, "div");
                            builder.AddAttribute(394, "class", "tg-resize-overlay");
                            builder.OpenElement(395, "span");
                            builder.AddContent(396, t.W);
                            builder.AddMarkupContent(397, " × ");
                            builder.AddContent(398, t.H);
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        // This closes the tile element opened with its class list; the following
                        // two closes end the grid and the group section.
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                // Group content picker.
                if (pickerGroup != null)
                {
                    // picked is a local alias of pickerGroup, used for the header colour and name.
                    var picked = pickerGroup;
                    builder.OpenElement(399, "div");
                    builder.AddAttribute(400, "class", "tg-picker-scrim");
                    // Clicking the scrim calls ClosePicker. The panel inside stops click
                    // propagation, so clicks within it never bubble up to the scrim.
                    builder.AddAttribute(401, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePicker));
                    builder.OpenElement(402, "div");
                    builder.AddAttribute(403, "class", "tg-picker");
                    builder.AddEventStopPropagationAttribute(404, "onclick", true);
                    builder.OpenElement(405, "div");
                    builder.AddAttribute(406, "class", "tg-picker-head");
                    builder.OpenElement(407, "span");
                    builder.AddAttribute(408, "class", "tg-picker-color");
                    // The colour dot's style attribute is left out entirely when the group has no
                    // colour.
                    builder.AddAttribute(409, "style", string.IsNullOrEmpty(picked.ColorHex) ? null : "background:" + picked.ColorHex);
                    builder.CloseElement();
                    builder.AddMarkupContent(410, "\n");
                    builder.OpenElement(411, "span");
                    builder.AddAttribute(412, "class", "tg-picker-name ls-ellipsis");
                    builder.AddContent(413, picked.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(414, "\n");
                    builder.OpenElement(415, "div");
                    builder.AddAttribute(416, "class", "tg-grp-mode");
                    builder.OpenElement(417, "button");
                    // The on class follows pickerPlaylists, marking scenes when it is false and
                    // playlists when it is true; the buttons call ShowScenes and ShowPlaylists.
                    builder.AddAttribute(418, "class", pickerPlaylists ? null : "on");
                    builder.AddAttribute(419, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowScenes));
                    builder.AddContent(420, Loc("GroupScenes"));
                    builder.CloseElement();
                    builder.AddMarkupContent(421, "\n");
                    builder.OpenElement(422, "button");
                    builder.AddAttribute(423, "class", pickerPlaylists ? "on" : null);
                    builder.AddAttribute(424, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowPlaylists));
                    builder.AddContent(425, Loc("GroupPlaylists"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(426, "\n");
                    builder.OpenElement(427, "button");
                    builder.AddAttribute(428, "class", "tg-picker-close");
                    builder.AddAttribute(429, "title", Loc("Done"));
                    builder.AddAttribute(430, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePicker));
                    builder.AddMarkupContent(431, "✕");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(432, "\n");

                    builder.OpenElement(433, "div");
                    builder.AddAttribute(434, "class", "tg-picker-body");
                    // An empty PickerOptions shows the EmptyGroup message, and the loop after it
                    // then adds no cards.
                    if (!PickerOptions.Any())
                    {
                        builder.OpenElement(435, "div");
                        builder.AddAttribute(436, "class", "tg-picker-empty");
                        builder.AddContent(437, Loc("EmptyGroup"));
                        builder.CloseElement();
                    }
                    foreach (var option in PickerOptions)
                    {
                        builder.OpenElement(438, "button");
                        // The on class marks the option IsCurrentAssignment accepts, and a click
                        // calls PickAsync with that option. Unlike the tile thumbnails, the image
                        // is always added here and relies on its onerror script when OptionThumb
                        // gives nothing usable.
                        builder.AddAttribute(439, "class", "tg-picker-card " + (IsCurrentAssignment(option) ? "on" : null));
                        builder.AddAttribute(440, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(option)));
                        // Cards are keyed by their (Kind, ItemId) pair, so Blazor requires those
                        // pairs to be unique among the cards.
                        builder.SetKey((option.Kind, option.ItemId));
                        builder.OpenElement(441, "span");
                        builder.AddAttribute(442, "class", "tg-thumb");
                        builder.OpenElement(443, "span");
                        builder.AddAttribute(444, "class", "tg-thumb-glyph");
                        builder.AddContent(445, KindGlyph(option.Kind));
                        builder.CloseElement();
                        builder.AddMarkupContent(446, "\n");
                        builder.OpenElement(447, "img");
                        builder.AddAttribute(448, "src", OptionThumb(option));
                        builder.AddAttribute(449, "alt");
                        builder.AddAttribute(450, "loading", "lazy");
                        builder.AddAttribute(451, "onload", "this.style.visibility='visible'");
                        builder.AddAttribute(452, "onerror", "this.style.visibility='hidden'");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(453, "\n");
                        builder.OpenElement(454, "span");
                        builder.AddAttribute(455, "class", "tg-picker-card-name ls-ellipsis");
                        builder.AddContent(456, option.Header);
                        builder.CloseElement();
                        builder.AddMarkupContent(457, "\n");
                        builder.OpenElement(458, "span");
                        builder.AddAttribute(459, "class", "tg-picker-card-meta");
                        builder.AddContent(460, OptionMeta(option));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(461, "\n");

                    builder.OpenElement(462, "div");
                    builder.AddAttribute(463, "class", "tg-picker-foot");
                    builder.OpenElement(464, "span");
                    builder.AddAttribute(465, "class", "tg-help");
                    // The footer states that choices apply at once and offers UnassignAsync; there
                    // is no separate confirm button.
                    builder.AddContent(466, Loc("GroupAppliesImmediately"));
                    builder.CloseElement();
                    builder.AddMarkupContent(467, "\n");
                    builder.OpenElement(468, "button");
                    builder.AddAttribute(469, "class", "ls-btn");
                    builder.AddAttribute(470, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UnassignAsync));
                    builder.AddContent(471, Loc("GroupUnassign"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Colour dialog.
                if (colorTile?.Ctl != null)
                {
                    // The dialog requires both colorTile and its control. ct aliases colorTile,
                    // and colorCss is derived as on the tile, so the dialog and the tile show the
                    // same value.
                    var ct = colorTile;
                    string colorCss = RgbwHex.Rgb(ct.Ctl.ColorValue);
                    builder.OpenElement(472, "div");
                    builder.AddAttribute(473, "class", "tg-picker-scrim");
                    builder.AddAttribute(474, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseColor));
                    builder.OpenElement(475, "div");
                    builder.AddAttribute(476, "class", "tg-color-dialog");
                    builder.AddEventStopPropagationAttribute(477, "onclick", true);
                    builder.OpenElement(478, "div");
                    builder.AddAttribute(479, "class", "tg-picker-head");
                    builder.OpenElement(480, "span");
                    builder.AddAttribute(481, "class", "tg-picker-color");
                    builder.AddAttribute(482, "style", "background:" + colorCss);
                    builder.CloseElement();
                    builder.AddMarkupContent(483, "\n");
                    builder.OpenElement(484, "span");
                    builder.AddAttribute(485, "class", "tg-picker-name ls-ellipsis");
                    builder.AddContent(486, ct.Title);
                    builder.CloseElement();
                    builder.AddMarkupContent(487, "\n");
                    builder.OpenElement(488, "button");
                    builder.AddAttribute(489, "class", "tg-picker-close");
                    builder.AddAttribute(490, "title", Loc("Done"));
                    builder.AddAttribute(491, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseColor));
                    builder.AddMarkupContent(492, "✕");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(493, "\n");
                    builder.OpenElement(494, "div");
                    builder.AddAttribute(495, "class", "tg-color-body");
                    builder.OpenElement(496, "div");
                    builder.AddAttribute(497, "class", "tg-cp");
                    builder.AddAttribute(498, "data-cp", ct.Key);
                    // The picker root carries the tile key and the hue (passed through Inv) as
                    // data attributes, and its two parts are marked sv and hue through
                    // data-cp-part; no handler is attached here.
                    builder.AddAttribute(499, "data-hue", Inv(colorHue));
                    builder.OpenElement(500, "div");
                    builder.AddAttribute(501, "class", "tg-cp-sv");
                    builder.AddAttribute(502, "data-cp-part", "sv");
                    // The square layers a vertical gradient, from black at the bottom to
                    // transparent at the top, over a horizontal one from white to the current hue,
                    // so moving right raises saturation and moving up raises brightness.
                    // ColorSvDotStyle and ColorHueDotStyle position the two markers.
                    builder.AddAttribute(503, "style", "background:linear-gradient(to top,#000,rgba(0,0,0,0)),linear-gradient(to right,#fff," + ColorHueCss + ")");
                    builder.OpenElement(504, "i");
                    builder.AddAttribute(505, "class", "tg-cp-dot");
                    builder.AddAttribute(506, "style", ColorSvDotStyle);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(507, "\n");
                    builder.OpenElement(508, "div");
                    builder.AddAttribute(509, "class", "tg-cp-hue");
                    builder.AddAttribute(510, "data-cp-part", "hue");
                    builder.OpenElement(511, "i");
                    builder.AddAttribute(512, "class", "tg-cp-hue-dot");
                    builder.AddAttribute(513, "style", ColorHueDotStyle);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(514, "\n");
                    builder.OpenElement(515, "div");
                    builder.AddAttribute(516, "class", "tg-color-top");
                    builder.OpenElement(517, "span");
                    builder.AddAttribute(518, "class", "tg-color-chip");
                    builder.AddAttribute(519, "style", "background:" + colorCss);
                    builder.CloseElement();
                    builder.AddMarkupContent(520, "\n");
                    builder.OpenElement(521, "span");
                    builder.AddAttribute(522, "class", "tg-color-hex");
                    builder.AddContent(523, colorCss.ToUpperInvariant());
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(524, "\n");
                    builder.OpenElement(525, "div");
                    builder.AddAttribute(526, "class", "tg-channels");
                    builder.AddContent(527, ChannelRows(ct.Ctl));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // These two closes end the tg-body section and the tg-layout wrapper; the overlays
                // after them sit directly inside main.
                builder.CloseElement();
                builder.CloseElement();

                // The edit bar shows only in edit mode. Its reset button only sets resetConfirm,
                // so the actual reset waits for the confirmation dialog below.
                if (editMode)
                {
                    builder.OpenElement(528, "div");
                    builder.AddAttribute(529, "class", "tg-editbar");
                    builder.OpenElement(530, "div");
                    builder.AddAttribute(531, "class", "tg-editbar-in");
                    builder.OpenElement(532, "span");
                    builder.AddAttribute(533, "class", "ls-eyebrow");
                    builder.AddContent(534, Loc("EditHintTitle"));
                    builder.CloseElement();
                    builder.AddMarkupContent(535, "\n");
                    builder.OpenElement(536, "span");
                    builder.AddAttribute(537, "class", "tg-editbar-text");
                    builder.AddContent(538, Loc("EditHint"));
                    builder.CloseElement();
                    builder.AddMarkupContent(539, "\n");
                    builder.OpenElement(540, "button");
                    builder.AddAttribute(541, "class", "ls-btn danger tg-editbar-btn");
                    builder.AddAttribute(542, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { resetConfirm = true; }));
                    builder.AddContent(543, Loc("ResetLayout"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Tile context menu.
                if (menuOpen)
                {
                    // The scrim closes the menu on a left or right click; preventDefault on
                    // contextmenu keeps the browser's own menu from opening over it.
                    builder.OpenElement(544, "div");
                    builder.AddAttribute(545, "class", "tg-menu-scrim");
                    builder.AddAttribute(546, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
                    builder.AddAttribute(547, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
                    builder.AddEventPreventDefaultAttribute(548, "oncontextmenu", true);
                    builder.CloseElement();
                    builder.AddMarkupContent(549, "\n");
                    builder.OpenElement(550, "div");
                    builder.AddAttribute(551, "class", "tg-menu");
                    // The menu is placed from menuX and menuY, each passed through Inv before the
                    // px suffix. Clicks inside it stop propagation at the menu element.
                    builder.AddAttribute(552, "style", "left:" + Inv(menuX) + "px;top:" + Inv(menuY) + "px");
                    builder.AddEventStopPropagationAttribute(553, "onclick", true);
                    builder.OpenElement(554, "div");
                    builder.AddAttribute(555, "class", "tg-menu-head");
                    builder.OpenElement(556, "div");
                    builder.AddAttribute(557, "class", "tg-menu-title ls-ellipsis");
                    builder.AddContent(558, MenuTitle);
                    builder.CloseElement();
                    builder.AddMarkupContent(559, "\n");
                    builder.OpenElement(560, "div");
                    builder.AddAttribute(561, "class", "tg-menu-sub ls-ellipsis");
                    builder.AddContent(562, MenuSubtitle);
                    builder.CloseElement();
                    builder.CloseElement();
                    // MenuEntries is called on each render. Each entry is fresh per iteration, so
                    // every stepper and item closure holds its own entry.
                    foreach (var entry in MenuEntries())
                    {
                        // Rows take one of three forms by Row: a static separator, a stepper with
                        // minus and plus, or a plain item button for every other value.
                        if (entry.Row == MenuRow.Separator)
                        {
                            builder.AddMarkupContent(563, "<div class=\"tg-menu-sep\"></div>");
                        }
                        else if (entry.Row == MenuRow.Stepper)
                        {
                            builder.OpenElement(564, "div");
                            builder.AddAttribute(565, "class", "tg-menu-step");
                            builder.OpenElement(566, "span");
                            builder.AddAttribute(567, "class", "tg-menu-step-name");
                            builder.AddContent(568, entry.Text);
                            builder.CloseElement();
                            builder.AddMarkupContent(569, "\n");
                            builder.OpenElement(570, "button");
                            builder.AddAttribute(571, "class", "tg-menu-step-btn");
                            // The minus and plus buttons call StepSizeAsync with −1 and +1. The
                            // number between them is entry.Value as rendered, and it changes only
                            // when a later render builds new entries.
                            builder.AddAttribute(572, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StepSizeAsync(entry, -1)));
                            builder.AddMarkupContent(573, "−");
                            builder.CloseElement();
                            builder.AddMarkupContent(574, "\n");
                            builder.OpenElement(575, "span");
                            builder.AddAttribute(576, "class", "tg-menu-step-val");
                            builder.AddContent(577, entry.Value);
                            builder.CloseElement();
                            builder.AddMarkupContent(578, "\n");
                            builder.OpenElement(579, "button");
                            builder.AddAttribute(580, "class", "tg-menu-step-btn");
                            builder.AddAttribute(581, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StepSizeAsync(entry, 1)));
                            builder.AddContent(582, "+");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(583, "button");
                            // Plain items take the danger and on classes from Danger and Checked,
                            // are disabled when Enabled is false, and call MenuActionAsync with
                            // their entry.
                            builder.AddAttribute(584, "class", "tg-menu-item " + (entry.Danger ? "danger" : null) + " " + (entry.Checked ? "on" : null));
                            builder.AddAttribute(585, "disabled", !entry.Enabled);
                            builder.AddAttribute(586, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MenuActionAsync(entry)));
                            builder.AddContent(587, entry.Text);
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                }

                // Rename dialog.
                if (renameTile != null)
                {
                    // rt aliases renameTile for the RenameHint call below.
                    var rt = renameTile;
                    builder.OpenElement(588, "div");
                    builder.AddAttribute(589, "class", "tg-picker-scrim");
                    builder.AddAttribute(590, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseRename));
                    builder.OpenElement(591, "div");
                    builder.AddAttribute(592, "class", "tg-rename");
                    builder.AddEventStopPropagationAttribute(593, "onclick", true);
                    builder.OpenElement(594, "div");
                    builder.AddAttribute(595, "class", "tg-picker-head");
                    builder.OpenElement(596, "span");
                    builder.AddAttribute(597, "class", "tg-picker-name ls-ellipsis");
                    builder.AddContent(598, Loc("MenuRename"));
                    builder.CloseElement();
                    builder.AddMarkupContent(599, "\n");
                    builder.OpenElement(600, "button");
                    builder.AddAttribute(601, "class", "tg-picker-close");
                    builder.AddAttribute(602, "title", Loc("Cancel"));
                    builder.AddAttribute(603, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseRename));
                    builder.AddMarkupContent(604, "✕");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(605, "\n");
                    builder.OpenElement(606, "div");
                    builder.AddAttribute(607, "class", "tg-rename-body");
                    builder.OpenElement(608, "input");
                    builder.AddAttribute(609, "class", "ls-input tg-rename-input");
                    // The browser caps the name at 64 characters. RenameKeyDownAsync receives
                    // every key press, and renameText follows each input as query does for the
                    // search box.
                    builder.AddAttribute(610, "maxlength", "64");
                    builder.AddAttribute(611, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, RenameKeyDownAsync));
                    builder.AddAttribute(612, "value", BindConverter.FormatValue(renameText));
                    builder.AddAttribute(613, "oninput", EventCallback.Factory.CreateBinder(this, value => renameText = value, renameText));
                    builder.SetUpdatesAttributeName("value");
                    // The element reference is stored in renameInput after the render, so it holds
                    // a usable value only once this dialog has rendered.
                    builder.AddElementReferenceCapture(614, element => renameInput = element);
                    builder.CloseElement();
                    builder.AddMarkupContent(615, "\n");
                    builder.OpenElement(616, "div");
                    builder.AddAttribute(617, "class", "tg-rename-hint");
                    builder.AddContent(618, RenameHint(rt));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(619, "\n");
                    builder.OpenElement(620, "div");
                    builder.AddAttribute(621, "class", "tg-confirm-foot");
                    builder.OpenElement(622, "button");
                    builder.AddAttribute(623, "class", "ls-btn");
                    builder.AddAttribute(624, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseRename));
                    builder.AddContent(625, Loc("Cancel"));
                    builder.CloseElement();
                    builder.AddMarkupContent(626, "\n");
                    builder.OpenElement(627, "button");
                    builder.AddAttribute(628, "class", "ls-btn primary");
                    // Apply is disabled while renameBusy is set or the text is empty or whitespace
                    // only, so this button calls ApplyRenameAsync only with a non-blank name.
                    builder.AddAttribute(629, "disabled", renameBusy || string.IsNullOrWhiteSpace(renameText));
                    builder.AddAttribute(630, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyRenameAsync));
                    builder.AddContent(631, Loc("MenuApply"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Text entry dialog.
                if (textTile?.Ctl != null)
                {
                    // The text dialog requires both textTile and its control; tt aliases textTile.
                    var tt = textTile;
                    builder.OpenElement(632, "div");
                    builder.AddAttribute(633, "class", "tg-picker-scrim");
                    builder.AddAttribute(634, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseText));
                    builder.OpenElement(635, "div");
                    builder.AddAttribute(636, "class", "tg-rename tg-textdlg");
                    builder.AddEventStopPropagationAttribute(637, "onclick", true);
                    builder.OpenElement(638, "div");
                    builder.AddAttribute(639, "class", "tg-picker-head");
                    builder.OpenElement(640, "span");
                    builder.AddAttribute(641, "class", "tg-picker-name ls-ellipsis");
                    builder.AddContent(642, tt.Title);
                    builder.CloseElement();
                    builder.AddMarkupContent(643, "\n");
                    builder.OpenElement(644, "button");
                    builder.AddAttribute(645, "class", "tg-picker-close");
                    builder.AddAttribute(646, "title", Loc("Cancel"));
                    builder.AddAttribute(647, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseText));
                    builder.AddMarkupContent(648, "✕");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(649, "\n");
                    builder.OpenElement(650, "div");
                    builder.AddAttribute(651, "class", "tg-rename-body");
                    // The current value is shown only when the control has more than one text
                    // target, as the TextNow text, a colon and TextValue.
                    if (tt.Ctl.TextTargets > 1)
                    {
                        builder.OpenElement(652, "div");
                        builder.AddAttribute(653, "class", "tg-rename-hint");
                        builder.AddContent(654, Loc("TextNow"));
                        builder.AddContent(655, ": ");
                        builder.AddContent(656, tt.Ctl.TextValue);
                        builder.CloseElement();
                    }
                    builder.OpenElement(657, "input");
                    builder.AddAttribute(658, "class", "ls-input tg-rename-input");
                    // Drafts are capped at 500 characters. TextKeyDownAsync receives every key
                    // press, textDraft follows each input, and textInput gets the element
                    // reference after the render.
                    builder.AddAttribute(659, "maxlength", "500");
                    builder.AddAttribute(660, "placeholder", Loc("TextPlaceholder"));
                    builder.AddAttribute(661, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, TextKeyDownAsync));
                    builder.AddAttribute(662, "value", BindConverter.FormatValue(textDraft));
                    builder.AddAttribute(663, "oninput", EventCallback.Factory.CreateBinder(this, value => textDraft = value, textDraft));
                    builder.SetUpdatesAttributeName("value");
                    builder.AddElementReferenceCapture(664, element => textInput = element);
                    builder.CloseElement();
                    builder.AddMarkupContent(665, "\n");
                    builder.OpenElement(666, "div");
                    builder.AddAttribute(667, "class", "tg-rename-hint");
                    builder.AddContent(668, Loc("TextKeysHint"));
                    builder.CloseElement();
                    // Recent texts appear as chips only when the list exists and is non-empty.
                    // Each chip passes its own text to SendText and leaves the draft alone.
                    var recentTexts = tt.Ctl.RecentTexts;
                    if (recentTexts != null && recentTexts.Count > 0)
                    {
                        builder.OpenElement(669, "div");
                        builder.AddAttribute(670, "class", "tg-text-recent-label");
                        builder.AddContent(671, Loc("TextRecent"));
                        builder.CloseElement();
                        builder.AddMarkupContent(672, "\n");
                        builder.OpenElement(673, "div");
                        builder.AddAttribute(674, "class", "tg-text-recent");
                        foreach (var recent in recentTexts)
                        {
                            builder.OpenElement(675, "button");
                            builder.AddAttribute(676, "class", "tg-text-chip ls-ellipsis");
                            builder.AddAttribute(677, "title", recent);
                            builder.AddAttribute(678, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendText(recent)));
                            builder.AddContent(679, recent);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(680, "\n");
                    builder.OpenElement(681, "div");
                    builder.AddAttribute(682, "class", "tg-confirm-foot");
                    builder.OpenElement(683, "button");
                    builder.AddAttribute(684, "class", "ls-btn");
                    builder.AddAttribute(685, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseText));
                    builder.AddContent(686, Loc("Cancel"));
                    builder.CloseElement();
                    builder.AddMarkupContent(687, "\n");
                    builder.OpenElement(688, "button");
                    builder.AddAttribute(689, "class", "ls-btn primary");
                    // Apply reads textDraft when clicked, not when rendered, because the lambda
                    // reaches the field through the component. Unlike rename Apply, it has no
                    // disabled state, so an empty draft is passed to SendText as it stands.
                    builder.AddAttribute(690, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendText(textDraft)));
                    builder.AddContent(691, Loc("MenuApply"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Reset layout confirmation.
                if (resetConfirm)
                {
                    // The confirmation shows while resetConfirm is set. The scrim and Cancel both
                    // only clear it, and only the danger button calls ResetLayoutAsync.
                    builder.OpenElement(692, "div");
                    builder.AddAttribute(693, "class", "tg-picker-scrim");
                    builder.AddAttribute(694, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { resetConfirm = false; }));
                    builder.OpenElement(695, "div");
                    builder.AddAttribute(696, "class", "tg-confirm");
                    builder.AddEventStopPropagationAttribute(697, "onclick", true);
                    builder.OpenElement(698, "div");
                    builder.AddAttribute(699, "class", "tg-confirm-head");
                    builder.AddContent(700, Loc("ResetLayout"));
                    builder.CloseElement();
                    builder.AddMarkupContent(701, "\n");
                    builder.OpenElement(702, "div");
                    builder.AddAttribute(703, "class", "tg-confirm-body");
                    builder.AddContent(704, Loc("ResetConfirm"));
                    builder.CloseElement();
                    builder.AddMarkupContent(705, "\n");
                    builder.OpenElement(706, "div");
                    builder.AddAttribute(707, "class", "tg-confirm-foot");
                    builder.OpenElement(708, "button");
                    builder.AddAttribute(709, "class", "ls-btn");
                    builder.AddAttribute(710, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { resetConfirm = false; }));
                    builder.AddContent(711, Loc("Cancel"));
                    builder.CloseElement();
                    builder.AddMarkupContent(712, "\n");
                    builder.OpenElement(713, "button");
                    builder.AddAttribute(714, "class", "ls-btn danger");
                    builder.AddAttribute(715, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetLayoutAsync));
                    builder.AddContent(716, Loc("ResetLayout"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            // This closes the main element opened first, shared by all three states.
            builder.CloseElement();
        }
    }
}
