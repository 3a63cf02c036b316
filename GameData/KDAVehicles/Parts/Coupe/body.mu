// Placeholder model: the named transforms and meshes the mod looks up.
_body mesh scale=1.7,4.2,1.2
bodyCollider collider pos=0,0,-0.1 scale=1.0,4,0.6
headlamp mesh material=KDA_Headlamp pos=0,2.1,-0.1 scale=1.2,0.06,0.12
KDARearBrakeSkin_L mesh material=KDA_TailLamp pos=0.6,-2.1,-0.1 scale=0.3,0.06,0.12
// The integrated exhaust outlet's hardware; the dash screen, the steering wheel and a cut-out
// (alpha-tested) window in the cockpit; a shock absorber over each wheel.
RigidHardware
abscreen_dash mesh=quad material=abscreen_dash pos=0,0.75,-0.35 rot=90,0,0 scale=0.3,0.12,1
steeringWheel pos=0.35,0.6,-0.35
steeringWheel/rim mesh scale=0.36,0.04,0.36
windscreen mesh material=windscreen shader=Resurfaced/StandardAlphaTest pos=0,0.9,-0.55 scale=1.4,0.05,0.4
shockFL mesh pos=0.58,1.3,-0.05 scale=0.06,0.06,0.3
shockFR mesh pos=-0.58,1.3,-0.05 scale=0.06,0.06,0.3
shockRL mesh pos=0.58,-1.25,-0.05 scale=0.06,0.06,0.3
shockRR mesh pos=-0.58,-1.25,-0.05 scale=0.06,0.06,0.3
