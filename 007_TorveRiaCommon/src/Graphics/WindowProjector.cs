using OpenTK.Mathematics;

namespace TorveRia.Common.Graphics;

/// <summary>Проектор света за окнами фасада.</summary>
public struct WindowProjector
{
    /// <summary>Положение основания: центр по X/Y, низ по Z.</summary>
    public Vector3 Position;

    /// <summary>Поворот вокруг оси Z, в градусах.</summary>
    public float RotationZDegrees;

    /// <summary>Форма фасада.</summary>
    public WindowProjectorShape Shape;

    /// <summary>Ширина (для цилиндра — диаметр).</summary>
    public float Width;

    /// <summary>Глубина.</summary>
    public float Depth;

    /// <summary>Высота.</summary>
    public float Height;

    /// <summary>Число окон по ширине.</summary>
    public int Columns;

    /// <summary>Число этажей.</summary>
    public int Floors;

    /// <summary>Доля простенка между окнами.</summary>
    public float PierShare;

    /// <summary>Доля междуэтажного пояса.</summary>
    public float SpandrelShare;

    /// <summary>Что показывается в окнах.</summary>
    public WindowProjectorSource Source;

    /// <summary>Доля освещённых окон.</summary>
    public float LitShare;

    /// <summary>Яркость.</summary>
    public float Brightness;

    /// <summary>Теплота света (0..1).</summary>
    public float Warmth;

    /// <summary>Стиль комнат за окнами.</summary>
    public int RoomStyle;

    /// <summary>Непрозрачность комнат.</summary>
    public float RoomOpacity;

    /// <summary>Размер лампы.</summary>
    public float BulbSize;

    /// <summary>Зерно случайного узора.</summary>
    public float Seed;

    /// <summary>Период смены узора, в секундах.</summary>
    public float ChangePeriodSeconds;

    /// <summary>Текущее время, в секундах.</summary>
    public float TimeSeconds;

    /// <summary>Освещать только стекло.</summary>
    public bool GlassOnly;

    /// <summary>Светить только наружу.</summary>
    public bool OutwardOnly;

    /// <summary>Отразить картинку.</summary>
    public bool FlipPicture;

    /// <summary>Текстура картинки.</summary>
    public int TextureHandle;

    /// <summary>Текстура с изображениями комнат.</summary>
    public int RoomsTextureHandle;

    /// <summary>Сколько изображений комнат в текстуре.</summary>
    public int RoomsTiles;

    /// <summary>Сколько окон занимает одна комната.</summary>
    public int RoomSpan;

    /// <summary>Объединять окна одной комнаты.</summary>
    public bool JoinRoomWindows;

    /// <summary>Вечерний стиль с собственными изображениями комнат.</summary>
    public bool EveningCustomRooms;

    /// <summary>Форма лампы.</summary>
    public int LampShape;

    /// <summary>Длина лампы.</summary>
    public float LampLength;

    /// <summary>Яркость лампы.</summary>
    public float LampBrightness;

    /// <summary>Ориентация лампы.</summary>
    public int LampTurn;

    /// <summary>Крепление лампы.</summary>
    public int LampMount;

    /// <summary>Длина подвеса лампы.</summary>
    public float LampCord;

    /// <summary>Длина подвеса по умолчанию.</summary>
    public const float DefaultLampCord = 0.12f;

    /// <summary>Лампа поперёк.</summary>
    public const int LampTurnAcross = 1;

    /// <summary>Лампа на потолке.</summary>
    public const int LampMountCeiling = 1;

    /// <summary>Наибольшее число окон в одной комнате.</summary>
    public const int MaxRoomSpan = 3;

    /// <summary>Линейная лампа.</summary>
    public const int LampShapeLinear = 1;

    /// <summary>Вечерний стиль комнат.</summary>
    public const int RoomStyleEvening = 2;

    /// <summary>Собственные изображения комнат.</summary>
    public const int RoomStyleCustom = 3;

    /// <summary>Наибольшее число изображений комнат.</summary>
    public const int MaxRoomImages = 16;

    /// <summary>Сколько проекторов за кадр.</summary>
    public const int MaxPerFrame = 4;

    /// <summary>Число слотов текстур.</summary>
    public const int TextureSlots = 8;

    /// <summary>Сколько vec4 занимает один проектор.</summary>
    public const int Vec4PerProjector = 12;

    /// <summary>Ширина окна при подгонке, в метрах.</summary>
    public const double FitWindowMeters = 1.5;

    /// <summary>Высота этажа при подгонке, в метрах.</summary>
    public const double FitFloorMeters = 3.6;

    /// <summary>Строки матрицы из мира в локальные координаты проектора (<c>uProjWorldToLocal</c>): поворот вокруг Z и перенос.</summary>
    /// <param name="row0">Первая строка.</param>
    /// <param name="row1">Вторая строка.</param>
    /// <param name="row2">Третья строка.</param>
    public readonly void WorldToLocal(out Vector4 row0, out Vector4 row1, out Vector4 row2)
    {
        double theta = RotationZDegrees * Math.PI / 180.0;
        float cos = (float)Math.Cos(theta);
        float sin = (float)Math.Sin(theta);
        // Each row is the inverse of a rotation about Z followed by the translation, so the base
        // point maps to the local origin.
        row0 = new Vector4(cos, sin, 0f, -(cos * Position.X + sin * Position.Y));
        row1 = new Vector4(-sin, cos, 0f, -(-sin * Position.X + cos * Position.Y));
        row2 = new Vector4(0f, 0f, 1f, -Position.Z);
    }

    /// <summary>
    /// Перевести мировую точку в локальные координаты проектора.
    /// </summary>
    /// <param name="world">Мировая точка.</param>
    public readonly Vector3 ToLocal(Vector3 world)
    {
        WorldToLocal(out Vector4 l_r0, out Vector4 l_r1, out Vector4 l_r2);
        var p = new Vector4(world, 1f);
        return new Vector3(Vector4.Dot(l_r0, p), Vector4.Dot(l_r1, p), Vector4.Dot(l_r2, p));
    }

    /// <summary>
    /// Упаковать проектор в <see cref="Vec4PerProjector"/> векторов для шейдера.
    /// </summary>
    /// <param name="dst">Куда писать.</param>
    /// <param name="textureSlot">Слот текстуры.</param>
    /// <param name="roomsHeld">Загружены ли изображения комнат.</param>
    public readonly void Pack(Span<Vector4> dst, int textureSlot, bool roomsHeld = true)
    {
        if (dst.Length < Vec4PerProjector) throw new ArgumentException("Нужно 12 vec4", nameof(dst));

        WorldToLocal(out dst[0], out dst[1], out dst[2]);
        // Shape is stored plus one. Width and depth are half-extents, and height is the full size;
        // each is clamped to at least 0.001 so the shader never divides by zero.
        dst[3] = new Vector4((float)((int)Shape + 1), Math.Max(Width, 0.001f) * 0.5f, Math.Max(Depth, 0.001f) * 0.5f, Math.Max(Height, 0.001f));
        dst[4] = new Vector4(Math.Max(Columns, 1), Math.Max(Floors, 1),
                             Math.Clamp(PierShare, 0f, 0.9f), Math.Clamp(SpandrelShare, 0f, 0.9f));
        dst[5] = new Vector4(Math.Clamp(LitShare, 0f, 1f), Math.Max(Brightness, 0f),
                             Math.Clamp(Warmth, 0f, 1f), Seed);
        dst[6] = new Vector4((float)Source, textureSlot, Math.Max(ChangePeriodSeconds, 0f), TimeSeconds);
        // Bit flags sit in the low 3 bits and the room tile count is ×8 above them. Example: glass
        // only with 5 tiles gives 1 + 40 = 41.
        float mode = (GlassOnly ? 1f : 0f)
                     + (OutwardOnly ? 2f : 0f)
                     + (FlipPicture ? 4f : 0f)
                     + 8f * PackedRoomTiles(roomsHeld);
        dst[7] = new Vector4(mode, Math.Clamp(RoomStyle, -1, RoomStyleCustom),
                             Math.Clamp(RoomOpacity, 0f, 1f), Math.Clamp(BulbSize, 0f, 4f));
        dst[8] = new Vector4(
            EffectiveRoomSpan,
            JoinRoomWindows ? 1f : 0f,
            LampShape == LampShapeLinear ? 1f : 0f,
            Math.Clamp(LampLength <= 0f ? 0.5f : LampLength, 0.05f, 1f));
        dst[9] = new Vector4(
            Math.Clamp(LampBrightness, 0f, 4f),
            LampTurn == LampTurnAcross ? 1f : 0f,
            LampMount == LampMountCeiling ? 1f : 0f,
            Math.Clamp(LampCord <= 0f ? DefaultLampCord : LampCord, 0.01f, 0.6f));
        // The last two vec4 are padding up to Vec4PerProjector, so that the packed size stays 12.
        dst[10] = Vector4.Zero;
        dst[11] = Vector4.Zero;
    }

    /// <summary><see cref="RoomSpan"/> в пределах 1..<see cref="MaxRoomSpan"/>.</summary>
    public readonly int EffectiveRoomSpan => Math.Clamp(RoomSpan, 1, MaxRoomSpan);

    /// <summary>
    /// Нужны ли собственные изображения комнат.
    /// </summary>
    public readonly bool WantsRoomImages =>
        RoomStyle == RoomStyleCustom
        || (RoomStyle == RoomStyleEvening && EveningCustomRooms);

    /// <summary>Число изображений комнат для шейдера; 0, если они не нужны или не загружены.</summary>
    /// <param name="roomsHeld">Загружены ли изображения комнат.</param>
    public readonly int PackedRoomTiles(bool roomsHeld = true)
    {
        // A zero handle means no rooms texture is bound, so no tiles are reported even when rooms
        // are wanted.
        if (!roomsHeld || !WantsRoomImages || RoomsTextureHandle == 0) return 0;
        return Math.Clamp(RoomsTiles, 0, MaxRoomImages);
    }

    /// <summary>Подогнать проектор под AABB здания.</summary>
    /// <param name="p">Исходный проектор.</param>
    /// <param name="min">Минимум AABB.</param>
    /// <param name="max">Максимум AABB.</param>
    /// <param name="unitsPerMeter">Единиц сцены в метре.</param>
    /// <param name="windowMeters">Ширина окна в метрах; 0 — <see cref="FitWindowMeters"/>.</param>
    public static WindowProjector FitTo(WindowProjector p, Vector3 min, Vector3 max, double unitsPerMeter,
                                        double windowMeters = 0.0)
    {
        double windowTarget = windowMeters > 0.0 ? windowMeters : FitWindowMeters;
        Vector3 size = max - min;
        p.Position = new Vector3((min.X + max.X) * 0.5f, (min.Y + max.Y) * 0.5f, min.Z);
        p.RotationZDegrees = 0f;
        p.Height = Math.Max(size.Z, 1f);
        // A non-positive units-per-meter falls back to 1000.
        double upm = unitsPerMeter > 0.0 ? unitsPerMeter : 1000.0;
        double heightMeters = p.Height / upm;
        // Example: a 36 m tall building gives 36/3.6 = 10 floors; at least one floor is always
        // kept.
        p.Floors = Math.Max(1, (int)Math.Round(heightMeters / FitFloorMeters, MidpointRounding.AwayFromZero));

        switch (p.Shape)
        {
            case WindowProjectorShape.Cylinder:
                float dia = Math.Max(size.X, size.Y);
                // The 2% widening keeps the projector volume just outside the building's surface.
                p.Width = dia * 1.02f;
                p.Depth = p.Width;
                // Columns are counted around the circumference. Example: 10 m across gives
                // π·10/1.5 ≈ 21 columns.
                double perim = Math.PI * dia / upm;
                p.Columns = Math.Max(4, (int)Math.Round(perim / windowTarget));
                break;
            case WindowProjectorShape.Box:
                p.Width = size.X * 1.02f;
                p.Depth = size.Y * 1.02f;
                p.Columns = Math.Max(1, (int)Math.Round(size.X / upm / windowTarget));
                break;
            default:
                // Плоский фасад: ширина по длинной стороне.
                if (size.Y > size.X)
                {
                    // The long side is turned onto local X, so the windows run along the facade's
                    // length.
                    p.RotationZDegrees = 90f;
                    p.Width = size.Y;
                    p.Depth = size.X * 1.02f;
                }
                else
                {
                    p.Width = size.X;
                    p.Depth = size.Y * 1.02f;
                }

                p.Columns = Math.Max(1, (int)Math.Round(p.Width / upm / windowTarget));
                break;
        }

        return p;
    }

    /// <summary>
    /// Число колонок по глубине коробки, пропорционально колонкам по ширине (<see cref="FitTo"/>).
    /// </summary>
    /// <param name="columnsX">Колонок по ширине.</param>
    /// <param name="width">Ширина.</param>
    /// <param name="depth">Глубина.</param>
    public static int BoxColumnsY(int columnsX, float width, float depth)
    {
        // Adding 0.5 before Floor rounds half up. Example: 6 columns, width 12 and depth 5 gives
        // floor(2.5 + 0.5) = 3.
        return Math.Max(1, (int)Math.Floor(columnsX * (double)depth / Math.Max(width, 0.001f) + 0.5));
    }
}
