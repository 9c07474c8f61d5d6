<Update Version="0.9" Uri=""/>
