using HarmonyLib;
using UnityEngine;
