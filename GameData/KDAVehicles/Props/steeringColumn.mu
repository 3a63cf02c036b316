// Placeholder model: the column's turning wheel.
SteeringTurn mesh scale=0.36,0.04,0.36
