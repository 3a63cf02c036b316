// Placeholder model: the wheel's collider, its visible wheel (moved by the suspension) with the
// suspension pivot that the stance preview and the shock visuals follow.
wheel
wheel/suspensionPivot mesh scale=0.25,0.62,0.62
wheelCollider
dorvoliaSelectionCollider collider scale=0.25,0.62,0.62
