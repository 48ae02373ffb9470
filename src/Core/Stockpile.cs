/*
 * Declares an empty MonoBehaviour with no fields or methods.
 */
using UnityEngine;

namespace Brarinix.Core
{
    public class Stockpile : MonoBehaviour
    {
    }
}
