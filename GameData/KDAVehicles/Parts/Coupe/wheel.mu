// Placeholder model: the wheel's collider, its visible wheel and the suspension pivot.
suspensionPivot
suspensionPivot/wheel mesh scale=0.25,0.62,0.62
wheelCollider
dorvoliaSelectionCollider collider scale=0.25,0.62,0.62
