using System;

namespace TorveRia.Common
{
    /// <summary>
    /// Чистая арифметика перестановки слоя в проекте: куда поставить узел и какой
    /// индекс передать <see cref="Node.InsertChild"/> (в нём <c>index</c> — позиция
    /// <em>до</em> удаления). Без зависимостей от проекта — тестируется изолированно.
    /// </summary>
    public static class LayerReorderPlan
    {
        /// <summary>
        /// Целевая позиция перестановки: <c>null</c> — «некуда» (один элемент, оба края
        /// либо вырожденный результат). <paramref name="toExtreme"/> — прыжок на край:
        /// <paramref name="moveDown"/> = в конец (Вниз = «На задний план»),
        /// иначе в начало («На передний план»).
        /// </summary>
        public static int? TargetIndex(int oldIdx, int count, bool moveDown, bool toExtreme)
        {
            // An out-of-range oldIdx or a list of one item gives null.
            if (count <= 1 || oldIdx < 0 || oldIdx >= count)
                return null;

            int newIdx = toExtreme
                ? (moveDown ? count - 1 : 0)
                : (moveDown ? oldIdx + 1 : oldIdx - 1);
            // The clamp keeps the target in range, e.g. moving down from the last index gives
            // count, clamped to count-1 and equal to oldIdx, so the result is null.
            newIdx = Math.Clamp(newIdx, 0, count - 1);

            return newIdx != oldIdx ? newIdx : null;
        }

        /// <summary>
        /// Аргумент <see cref="Node.InsertChild"/>: при перемещении вперёд (<c>newIdx</c> больше <c>oldIdx</c>)
        /// индекс сдвигается на +1, так как сам перемещаемый узел ещё стоит перед целевой позицией;
        /// при перемещении назад возвращается ровно <c>newIdx</c>.
        /// </summary>
        public static int InsertIndex(int oldIdx, int newIdx)
        {
            // Example: moving index 1 to 3 passes 4, since the node still occupies slot 1 before
            // it is removed.
            return newIdx > oldIdx ? newIdx + 1 : newIdx;
        }
    }
}
