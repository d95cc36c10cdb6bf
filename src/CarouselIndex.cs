/*
 * Maps carousel positions to slots: Wrap folds any integer into 0..count-1, and Distance gives a
 * slot's signed, wrap-around offset from a fractional center.
 */
using UnityEngine;

namespace LethalCharacterSelect;

internal static class CarouselIndex
{
    internal static int Wrap(int position, int count) => ((position % count) + count) % count;

    internal static float Distance(int index, float center, int count)
    {
        float delta = index - center;
        return delta - (count * Mathf.Floor((delta + (count * 0.5f)) / count));
    }
}
